-- Stands in for the rows of the point-of-sale (POS) SQL Server database that billing needs: items with
-- rates (PTYPE 10 services, 11 packages/series, 0 products used by the service recipes), recipes, a
-- division-wise rate, fiscal years, the stock-settlement voucher counter of division MMX, one salesman
-- and the AD -> BS (Bikram Sambat) date table. Loaded by tds.js after pos-schema.sql.

INSERT INTO MENUITEM (MCODE, DESCA, PTYPE, BASEUNIT, VAT, RATE_A, PRATE_A, CRATE) VALUES
  ('SV001', 'Facial Cleanup',            10, 'PC', 1, 1500, 0,   0),
  ('SV002', 'Hair Spa',                  10, 'PC', 1, 2000, 0,   0),
  ('SV003', 'Full Body Massage',         10, 'PC', 1, 3000, 0,   0),
  ('SV004', 'Laser Hair Removal',        10, 'PC', 1, 8000, 0,   0),
  ('SV005', 'Dermatologist Consultation', 10, 'PC', 1, 1000, 0,  0),
  ('SR001', 'Facial Package 5 Sessions', 11, 'PC', 1, 6000, 0,   0),
  ('SR002', 'Hair Spa Package 5 Sessions', 11, 'PC', 1, 8000, 0, 0),
  ('RM001', 'Cleansing Gel',              0, 'ML', 1, 5,    2,   2.5),
  ('RM002', 'Sheet Face Mask',            0, 'PC', 0, 250,  120, 0),
  ('RM003', 'Hair Serum',                 0, 'ML', 1, 8,    3.5, 4);

-- Division MMX buys hair serum at its own rate (used before the item's CRATE/PRATE_A).
INSERT INTO MENUITEM_DIVISIONWISE_RATE (MCODE, DIVISION, CRATE, PRATE) VALUES ('RM003', 'MMX', 0, 3.75);

-- Products a service consumes: one facial uses 20 ML gel and one mask (its recipe is written for
-- two facials, FACTOR 2); one hair spa 15 ML serum.
INSERT INTO RECEIPEMAIN (ENO, MCODE, FACTOR) VALUES (1, 'SV001', 2), (2, 'SV002', 1);
INSERT INTO RECEIPEPROD (ENO, RMCODE, QTY, IsTakeAwayItem) VALUES
  (1, 'RM001', 40, 0), (1, 'RM002', 2, 0), (2, 'RM003', 15, 0);

-- Nepali fiscal years run from 1 Shrawan to the end of Asar (mid-July to mid-July).
INSERT INTO PHISCALYEAR (PhiscalID, BEGIN_DATE, END_DATE) VALUES
  ('2082/83', '2025-07-17 00:00:00.000', '2026-07-16 00:00:00.000'),
  ('2083/84', '2026-07-17 00:00:00.000', '2027-07-16 00:00:00.000'),
  ('2084/85', '2027-07-17 00:00:00.000', '2028-07-15 00:00:00.000');

INSERT INTO RMD_SEQUENCES (VNAME, DIVISION, PhiscalID, CurNo) VALUES
  ('StockSettlement', 'MMX', '2082/83', 1),
  ('StockSettlement', 'MMX', '2083/84', 1),
  ('StockSettlement', 'MMX', '2084/85', 1);

INSERT INTO SALESMAN (SALESMANID, NAME, ADDRESS, TELNO, MOBILE) VALUES (1, 'Counter Sales', 'Kathmandu', '', '');

-- One row a day from 1 Baisakh 2082 (14 April 2025) to the end of 2084, MITI as YYYY.MM.DD. Every BS
-- year is given the same month lengths here, so dates can be a day or two off the printed calendar.
WITH RECURSIVE d(AD, Y, M, D, L) AS (
  SELECT '2025-04-14', 2082, 1, 1, 31
  UNION ALL
  SELECT date(AD, '+1 day'),
         CASE WHEN D < L THEN Y WHEN M = 12 THEN Y + 1 ELSE Y END,
         CASE WHEN D < L THEN M ELSE M % 12 + 1 END,
         CASE WHEN D < L THEN D + 1 ELSE 1 END,
         CASE WHEN D < L THEN L ELSE CAST(substr('313132313131302930293030', (M % 12) * 2 + 1, 2) AS INTEGER) END
  FROM d WHERE NOT (Y = 2084 AND M = 12 AND D = L)
)
INSERT INTO DATEMITI (AD, MITI) SELECT AD || ' 00:00:00.000', printf('%04d.%02d.%02d', Y, M, D) FROM d;
