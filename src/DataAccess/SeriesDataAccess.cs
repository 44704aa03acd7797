/*
 * Reads and writes series and series-sale documents in MongoDB through the inherited _database,
 * and posts series sales as bills into a SQL Server billing database. Series documents use
 * MappingCode as their _id, and sales use TranId. The billing methods first load SQL Server
 * credentials from the first document of the dbpath collection, then work through Dapper.
 * SaveBillingInfo holds the inherited billingLock while it picks a KOTID and writes the bill. Both
 * billing methods report their outcome as a string instead of throwing, so callers must tell an
 * id, "ok" and an error message apart by content.
 */
using Dapper;
using MongoDB.Driver;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace SPA_API.DataAccess
{
    /// <summary>
    /// Relies on the base class for _database, billingLock and CheckActivation; the constructor
    /// passes its arguments straight to it.
    /// </summary>
    public class SeriesDataAccess : DAccess, ISeriesDataAccess
    {
        private IMongoCollection<Series> SeriesCollection;
        private IMongoCollection<SeriesSales> SeriesSalesCollection;

        public SeriesDataAccess(Interface.IAppState _appState, Microsoft.Extensions.Caching.Memory.IMemoryCache _memoryCache) : base(_appState, _memoryCache)
        {
            // Collection handles are taken once and reused by every call; getting them runs no
            // query.
            SeriesCollection = _database.GetCollection<Series>("Series");
            SeriesSalesCollection = _database.GetCollection<SeriesSales>("SeriesSales");
        }

        public IEnumerable<Series> GetSeriesList()
        {
            // An empty filter matches every document, so the whole collection is loaded into
            // memory.
            var filter = new MongoDB.Bson.BsonDocument();

            return SeriesCollection.Find(filter).ToList();
        }

        public async Task<Series> GetSeries(string SeriesId)
        {
            // _id is compared as a string, and BSON compares types, so a document whose _id was
            // stored as a number would not match.
            var filter = new MongoDB.Bson.BsonDocument("_id", SeriesId);
            var result = await SeriesCollection.FindAsync(filter);

            // Yields null when no series has this id.
            return await result.FirstOrDefaultAsync();
        }

        public void SaveSeries(Series s)
        {
            SeriesCollection.InsertOne(s);
        }

        public void UpdateSeries(Series s)
        {
            // MappingCode is the _id, so if MappingCode on s has changed, ReplaceOne matches
            // nothing and the stored document stays as it was.
            var filter = new MongoDB.Bson.BsonDocument { { "_id", s.MappingCode } };
            SeriesCollection.ReplaceOne(filter, s);
        }

        public void DeleteSeries(Series s)
        {
            var filter = new MongoDB.Bson.BsonDocument { { "_id", s.MappingCode } };
            // Only the MappingCode of s is used to find the document.
            SeriesCollection.DeleteOne(filter);
        }
        #region Series Sales

        public IEnumerable<SeriesSales> GetSeriesSalesList()
        {
            var filter = new MongoDB.Bson.BsonDocument
            {
                { "Activated", false },
                { "Cancelled", false }
            };

            var SeriesList = SeriesSalesCollection.Find(filter).ToList();
            // CheckActivation is async but is waited on synchronously, one sale at a time, so this
            // call blocks once for every pending sale.
            foreach (var item in SeriesList)
            {
                CheckActivation(item).GetAwaiter().GetResult();
            }

            // The collection is queried again after the checks so the result reflects whatever
            // CheckActivation stored; a sale whose Activated or Cancelled flag became true no
            // longer matches. Sorting is done in memory, highest TranId first.
            return SeriesSalesCollection.Find(filter).ToList().OrderByDescending(x => x.TranId);
        }

        public SeriesSales GetSeriesSales(int SeriesId)
        {
            // TranId is the _id here, matched as an integer.
            var filter = new MongoDB.Bson.BsonDocument("_id", SeriesId);

            return SeriesSalesCollection.Find(filter).ToList().FirstOrDefault();
        }

        public void SaveSeriesSale(SeriesSales s)
        {
            SeriesSalesCollection.InsertOne(s);
        }

        public void UpdateSeriesSale(SeriesSales s)
        {
            var filter = new MongoDB.Bson.BsonDocument { { "_id", s.TranId } };
            SeriesSalesCollection.ReplaceOne(filter, s);
        }

        public void CancelSeriesSale(SeriesSales s)
        {
            var filter = new MongoDB.Bson.BsonDocument { { "_id", s.TranId } };
            // Same as UpdateSeriesSale: the whole document is replaced, so the cancellation
            // recorded is whatever state the caller already set on s.
            SeriesSalesCollection.ReplaceOne(filter, s);
        }

        public async Task<string> SaveBillingInfo(SeriesSales seriesSale)
        {
            const string InsertQueryForKotMain = "INSERT INTO RMD_KOTMAIN (KOTID, TABLENO, TRNDATE, BSDATE, TRNTIME, TOTAMNT, VATAMNT, NETAMNT, TRNUSER,DIVISION, BILLTO, BILLTOADD, BILLTOVAT, MEMID) values(@KOTID, @TABLENO, @TRNDATE, @BSDATE, @TRNTIME, @TOTAMNT, @VATAMNT, @NETAMNT, @TRNUSER, @DIVISION, @BILLTO, @BILLTOADD, @BILLTOVAT, @MEMID)";
            const string InsertQueryForKotProd = "INSERT INTO RMD_KOTPROD(KOTID, TABLENO, MCODE, UNIT, Quantity, RealQty, RATE, AMOUNT, VAT, SNO, DIVISION, NAMNT, WAITERNAME, REFSNO) VALUES(@KOTID, @TABLENO, @MCODE, @UNIT, @Quantity, @RealQty, @RATE, @AMOUNT, @VAT, @SNO, @DIVISION, @NAMNT, @WAITERNAME, @REFSNO)";
            // The status row always starts as ACTIVE with no prebill; CancelBilling later sets it
            // to CANCELLED.
            const string InsertQueryForKotStatus = "INSERT INTO RMD_KOTMAIN_STATUS (KOTID, TABLENO, STATUS, PREBILL_STATUS, REF_PREBILL_NOS) VALUES(@KOTID, @TABLENO, 'ACTIVE', 0, '')";

            try
            {
                var filter = new MongoDB.Bson.BsonDocument();
                var dbpathCollection = _database.GetCollection<dynamic>("dbpath");

                // Only the first dbpath document is used, and its fields are read through dynamic,
                // so a misnamed field fails only at run time and ends in the catch block.
                var cursor = dbpathCollection.FindAsync(filter);
                var dbPath = await cursor.Result.FirstOrDefaultAsync();

                if (dbPath != null)
                {
                    SqlConnectionStringBuilder connString = new SqlConnectionStringBuilder();

                    connString.DataSource = $"{dbPath.DataSource}";
                    connString.UserID = $"{dbPath.UserId}";
                    connString.Password = $"{dbPath.Password}";
                    connString.InitialCatalog = $"{dbPath.InitialCatalog}";

                    using (SqlConnection conn = new SqlConnection(connString.ConnectionString))
                    {
                        // The customer name doubles as the table number and the bill-to name, and
                        // CUSID fills the bill-to VAT field.
                        var kotMain = new KotMain();
                        kotMain.TABLENO = seriesSale.customer.NAME;
                        kotMain.BILLTO = seriesSale.customer.NAME;
                        kotMain.BILLTOADD = seriesSale.customer.ADDRESS;
                        kotMain.BILLTOVAT = seriesSale.customer.CUSID;
                        kotMain.TRNDATE = DateTime.Today.Date;
                        kotMain.BSDATE = string.Empty;
                        // 12-hour time with AM/PM, for example 03:45 PM.
                        kotMain.TRNTIME = DateTime.Now.ToString("hh:mm tt");
                        kotMain.TRNUSER = seriesSale.UserId;
                        kotMain.DIVISION = $"{dbPath.Division}";
                        kotMain.MEMID = seriesSale.customer.MOBILE;

                        await billingLock.WaitAsync();
                        try
                        {
                            // Next KOTID is the current maximum plus one, or 1 when the table is
                            // empty. It is read before the transaction opens, under the billing lock,
                            // so two sales posted at the same moment get different ids.
                            kotMain.KOTID = conn.ExecuteScalar<int>("SELECT ISNULL(MAX(KOTID), 0) + 1 FROM RMD_KOTMAIN");

                            // The price comes from the menu item whose MCODE equals the series'
                            // MappingCode. These scalar queries run before conn.Open(), so Dapper
                            // opens and closes the connection around each one.
                            var RATE_A = conn.ExecuteScalar<double>("SELECT RATE_A FROM MENUITEM WHERE MCODE = @MCODE", new { MCODE = seriesSale.series.MappingCode });

                            var Quantity = 1;

                            var calculatedAmount = Quantity * RATE_A;
                            // VAT is a flat 13% of the line amount: a RATE_A of 1000 gives AMOUNT
                            // 1000, VAT 130 and NAMNT 1130.
                            var vatAmount = calculatedAmount * 0.13;

                            // A sale bills exactly one piece as serial number 1, and the salesman
                            // and employee ids are joined with a comma into WAITERNAME.
                            kotMain.KotProdList.Add(new KotProd
                            {
                                KOTID = kotMain.KOTID,
                                TABLENO = kotMain.TABLENO,
                                MCODE = seriesSale.series.MappingCode,
                                Quantity = Quantity,
                                RealQty = Quantity,
                                SNO = 1,
                                DIVISION = kotMain.DIVISION,
                                UNIT = "PC",
                                RATE = RATE_A,
                                AMOUNT = calculatedAmount,
                                VAT = vatAmount,
                                NAMNT = calculatedAmount + vatAmount,
                                WAITERNAME = seriesSale.salesman.EMPLOYEEID + "," + seriesSale.employee.EMPLOYEEID,
                            });

                            // With a single line, the header totals equal that line's figures.
                            kotMain.TOTAMNT = kotMain.KotProdList.Sum(x => x.AMOUNT);
                            kotMain.VATAMNT = kotMain.KotProdList.Sum(x => x.VAT);
                            kotMain.NETAMNT = kotMain.KotProdList.Sum(x => x.NAMNT);

                            // Opened explicitly because the transaction below needs an open
                            // connection.
                            conn.Open();

                            using (var transaction = conn.BeginTransaction())
                            {
                                conn.Execute(InsertQueryForKotMain, kotMain, transaction);
                                // Dapper runs this insert once for each element of KotProdList.
                                conn.Execute(InsertQueryForKotProd, kotMain.KotProdList, transaction);
                                // The three inserts commit together; if one fails, the transaction
                                // is disposed without a commit and rolled back, and the exception
                                // goes to the catch block.
                                conn.Execute(InsertQueryForKotStatus, kotMain, transaction);

                                transaction.Commit();
                            }

                            // On success the new KOTID is returned as text.
                            return $"{kotMain.KOTID}";
                        }
                        finally
                        {
                            // Released in finally so a failed lookup or insert does not leave
                            // later bills waiting on the lock forever.
                            billingLock.Release();
                        }
                    }
                }

                // Also returned when the dbpath collection is empty.
                return "Billing connection setting not found.";
            }
            catch (Exception ex)
            {
                // Walks to the innermost exception so the caller gets the root cause's message,
                // such as the SQL error, instead of a wrapper's.
                while (ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }

                return ex.Message;
            }
        }

        public async Task<string> CancelBilling(int TranId)
        {
            string UpdateQueryForKotStatus = "UPDATE RMD_KOTMAIN_STATUS SET STATUS = 'CANCELLED' WHERE KOTID = @TranId";

            try
            {
                var filter = new MongoDB.Bson.BsonDocument();
                var dbpathCollection = _database.GetCollection<dynamic>("dbpath");

                var cursor = dbpathCollection.FindAsync(filter);
                var dbPath = await cursor.Result.FirstOrDefaultAsync();

                if (dbPath != null)
                {
                    SqlConnectionStringBuilder connString = new SqlConnectionStringBuilder();

                    connString.DataSource = $"{dbPath.DataSource}";
                    connString.UserID = $"{dbPath.UserId}";
                    connString.Password = $"{dbPath.Password}";
                    connString.InitialCatalog = $"{dbPath.InitialCatalog}";

                    using (SqlConnection conn = new SqlConnection(connString.ConnectionString))
                    {
                        // The status is read first so that a sale in any state other than ACTIVE
                        // is reported instead of overwritten.
                        var status = await conn.ExecuteScalarAsync<string>("SELECT [STATUS] FROM RMD_KOTMAIN_STATUS WHERE KOTID = @TranId", new { TranId });

                        // The comparison ignores case, so "active" also passes.
                        if (!status.Equals("ACTIVE", StringComparison.CurrentCultureIgnoreCase))
                        {
                            return "Series sale is already " + status;
                        }

                        // Only the status row changes; the bill rows in RMD_KOTMAIN and
                        // RMD_KOTPROD stay in place.
                        conn.Execute(UpdateQueryForKotStatus, new { TranId });

                        return "ok";
                    }
                }

                return "Billing connection setting not found.";
            }
            catch (Exception ex)
            {
                // Same unwrapping as in SaveBillingInfo; a failure comes back as its message text.
                while (ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }

                return ex.Message;
            }

        }
        #endregion

    }
}
