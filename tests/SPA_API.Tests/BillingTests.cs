/*
 * Drives the SPA API over HTTP and checks the effects directly in MongoDB and in the POS SQL
 * Server tables. The helpers build the fixtures. Clinic inserts a room, employee, service and
 * customer into MongoDB. Book saves a schedule through SaveSchedule, and Bill re-saves it as
 * billable and reads back the KOTID the server stored. Sell posts a package sale and finds its
 * TranId. The tests act as the POS through SetStatus: a sale or bill changes state only when its
 * RMD_KOTMAIN_STATUS row is rewritten. Fixtures are keyed on Api.Unique values or random ids, and
 * assertions find records by those keys.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dapper;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;
using Xunit;

namespace SPA_API.Tests
{
    /// <summary>Series packages and billing into the POS database, checked in the POS tables.</summary>
    public class BillingTests
    {
        /// <summary>
        /// Supplies the random employee and service ids and the day offsets for bookings.
        /// </summary>
        private static readonly Random Rnd = new Random();
        /// <summary>
        /// Each call gives a new, closed connection, and callers dispose it with using; Dapper
        /// opens a closed connection for the query and closes it afterwards.
        /// </summary>
        private static SqlConnection Pos() => new SqlConnection("Data Source=localhost,1433;Initial Catalog=POS;User Id=sa;Password=x");
        private static IMongoCollection<BsonDocument> Col(string name) => Api.Db.GetCollection<BsonDocument>(name);
        /// <summary>
        /// Runs one query on a fresh connection and returns the first column of the first row,
        /// converted to T.
        /// </summary>
        private static T Scalar<T>(string sql, object args = null) { using var pos = Pos(); return pos.ExecuteScalar<T>(sql, args); }
        /// <summary>
        /// Reads the POS-side state of a KOT, such as ACTIVE, BILLED or CANCELLED, which the tests
        /// assert on.
        /// </summary>
        private static string Status(int kot) => Scalar<string>("SELECT STATUS FROM RMD_KOTMAIN_STATUS WHERE KOTID = @kot", new { kot });
        private static void SetStatus(int kot, string status, string remarks)
        {
            using var pos = Pos();
            // Stands in for the POS. BILLED with a REMARKS reference is what activates a sale.
            // BILLED with null remarks leaves it pending.
            pos.Execute("UPDATE RMD_KOTMAIN_STATUS SET STATUS = @status, REMARKS = @remarks WHERE KOTID = @kot", new { kot, status, remarks });
        }

        /// <summary>
        /// Series sales are keyed in MongoDB by their KOTID; First throws when no sale has that id.
        /// </summary>
        private static BsonDocument Sale(int kot) => Col("SeriesSales").Find(new BsonDocument("_id", kot)).First();

        private static async Task<JToken> Post(HttpClient c, string url, object body, bool ok = true)
        {
            var res = await c.PostAsync(url, Api.Json(body));
            var json = await Api.Read(res);
            // One check covers both expected outcomes. With ok true, the HTTP status must succeed
            // and the body status must be "ok". With ok false, both must fail. The failure message
            // carries the URL and the body.
            Assert.True(ok == res.IsSuccessStatusCode && ok == ((string)json["status"] == "ok"), $"{url}: {json}");
            return json;
        }

        private static async Task<JArray> GetList(HttpClient c, string url)
        {
            // Some list endpoints return the array itself and others a JSON string holding it. A
            // string token is parsed a second time, so both shapes come back as a JArray.
            var tok = JToken.Parse(await c.GetStringAsync(url));
            return (JArray)(tok.Type == JTokenType.String ? JToken.Parse((string)tok) : tok);
        }

        /// <summary>
        /// A sale counts as pending while its TranId appears in GetSeriesSalesList.
        /// </summary>
        private static async Task<bool> Pending(HttpClient c, int kot) => (await GetList(c, "api/GetSeriesSalesList")).Any(x => (int)x["TranId"] == kot);

        // A new room, employee, service (POS item SV001) and customer of branch LTP, as a booking line.
        private static async Task<(JObject customer, JObject line)> Clinic()
        {
            var u = Api.Unique();
            var ltp = new OutletDto { branchId = "LTP", branchName = "Lalitpur" };
            var room = new Room { ROOMNO = "R" + u, DESCRIPTION = "Room " + u, branch = ltp };
            var emp = new Employee { EMPLOYEEID = Rnd.Next(100000, 900000000), NAME = "Emp " + u, branch = ltp };
            // MappingCode SV001 ties the service to a POS menu item; its rate of 1500 is repeated
            // on the booking line.
            var svc = new Service { SERVICEID = Rnd.Next(100000, 900000000), DESCRIPTION = "Facial " + u, MappingCode = "SV001", TIMEDURATION_MIN = 30, RATE = 1500, branches = new[] { ltp } };
            var cus = new Customer { CUSID = "C" + u, NAME = "Cust " + u, ADDRESS = "Patan", MOBILE = "02" + u };
            await Api.Db.GetCollection<Room>("Room").InsertOneAsync(room);
            await Api.Db.GetCollection<Employee>("Employees").InsertOneAsync(emp);
            await Api.Db.GetCollection<Service>("Service").InsertOneAsync(svc);
            await Api.Db.GetCollection<Customer>("Customer").InsertOneAsync(cus);
            // The line holds the full service, employee and room objects in the shape SaveSchedule
            // takes them, plus the rate.
            return (JObject.FromObject(cus), JObject.FromObject(new { SERVICE = svc, EMPLOYEE = emp, ROOM = room, RATE = 1500 }));
        }

        // Books the line at the given start times (30 minutes each); returns the saved schedule.
        private static async Task<JObject> Book(HttpClient c, JObject customer, JObject line, params string[] starts)
        {
            // Every schedule is saved with a fresh GUID fetched from the API.
            var guid = (string)(await Api.Read(await c.GetAsync("api/GetGuid")))["guid"];
            // Each start becomes a copy of the line, with SNO counting from 1 and an end 30
            // minutes later in 12-hour form; for example, 10:00 AM gives 10:30 AM.
            var lines = starts.Select((s, i) => new JObject(line) { ["SNO"] = i + 1, ["STARTTIME"] = s, ["ENDTIME"] = DateTime.Parse(s).AddMinutes(30).ToString("hh:mm tt") });
            // The date is one of 3000 days counted from a fixed day, picked at random.
            var data = JObject.FromObject(new
            {
                ScheduleId = 0, GUID = guid, CUSTOMER = customer, OverrideHoliday = true,
                DATE = new DateTime(2031, 1, 1).AddDays(Rnd.Next(3000)).ToString("yyyy-MM-dd'T'00:00:00"),
                branch = new { branchId = "LTP", branchName = "Lalitpur" }, multipleServiceList = lines
            });
            // The id that SaveSchedule returns is written back, so later edits and cancels address
            // the same schedule.
            data["ScheduleId"] = (int)(await Post(c, "api/SaveSchedule", new { mode = "add", data }))["result"];
            return data;
        }

        // Edits the schedule with billableSchedule 1; returns the KOTID stored on it.
        private static async Task<int> Bill(HttpClient c, JObject schedule)
        {
            // Setting billableSchedule and saving again in edit mode is what makes the server
            // write a POS bill.
            schedule["billableSchedule"] = 1;
            await Post(c, "api/SaveSchedule", new { mode = "edit", data = schedule });
            // The KOTID is not in the response. It is read from the stored Schedule document and
            // copied onto the JObject, so CancelBill posts carry it.
            schedule["KOTID"] = Col("Schedule").Find(new BsonDocument("_id", (int)schedule["ScheduleId"])).First()["KOTID"].AsInt32;
            return (int)schedule["KOTID"];
        }

        // Sells package SR001 (6000 + 13% VAT) for the service; returns its KOTID (the sale's TranId).
        private static async Task<int> Sell(HttpClient c, JObject customer, int serviceId, int count = 5)
        {
            // SR001 is the package's POS item; count is the number of sessions it covers.
            var sale = new { customer, series = new { MappingCode = "SR001", SeriesName = "Facial 5", ServiceId = serviceId, ServiceCount = count, ValidityPeriod = 90 },
                salesman = new { EMPLOYEEID = 1, NAME = "Counter" }, employee = new { EMPLOYEEID = 2, NAME = "Healer" } };
            await Post(c, "api/SaveSeriesSale", new { mode = "add", data = sale });
            // The sale is found by customer among sales that are not cancelled. Every caller
            // passes a fresh customer, so this finds the sale just made, and its _id is the KOTID.
            return Col("SeriesSales").Find(new BsonDocument { { "customer._id", (string)customer["CUSID"] }, { "Cancelled", false } }).First()["_id"].AsInt32;
        }

        [Fact]
        public async Task SeriesMasterAddEditDelete()
        {
            using var api = new Api();
            var c = await api.Staff();
            // A unique code keeps this series apart from the others in the shared list.
            var code = "SRT" + Api.Unique();
            var s = new { MappingCode = code, SeriesName = "Pack " + code, ServiceId = 7, ServiceCount = 5, ValidityPeriod = 30 };
            await Post(c, "api/SaveSeries", new { mode = "add", data = s });
            Assert.Equal(5, (int)(await GetList(c, "api/GetSeriesList")).Single(x => (string)x["MappingCode"] == code)["ServiceCount"]);

            // The with expression copies the anonymous object and changes only the name and count,
            // so MappingCode still picks the record to edit.
            await Post(c, "api/SaveSeries", new { mode = "edit", data = s with { SeriesName = "Renamed " + code, ServiceCount = 8 } });
            var edited = (await GetList(c, "api/GetSeriesList")).Single(x => (string)x["MappingCode"] == code);
            Assert.Equal(("Renamed " + code, 8), ((string)edited["SeriesName"], (int)edited["ServiceCount"]));

            // Delete needs only the MappingCode.
            await Post(c, "api/SaveSeries", new { mode = "delete", data = new { MappingCode = code } });
            Assert.DoesNotContain(await GetList(c, "api/GetSeriesList"), x => (string)x["MappingCode"] == code);
        }

        [Fact]
        public async Task ItemListsAreMenuItemsOfTheirType()
        {
            using var api = new Api();
            var c = await api.Staff();
            var series = (await GetList(c, "api/GetSeriesItemList")).Select(x => (string)x["MCODE"]).ToList();
            var services = (await GetList(c, "api/GetItemList")).Select(x => (string)x["MCODE"]).ToList();
            // SR001 is listed only as a series item and SV001 only as a service item, so each list
            // holds just its own item type.
            Assert.Equal((true, false, true, false), (series.Contains("SR001"), series.Contains("SV001"), services.Contains("SV001"), services.Contains("SR001")));
        }

        [Fact]
        public async Task SeriesSaleWritesActiveKotAndCancelMarksItCancelledOnce()
        {
            using var api = new Api();
            var c = await api.Staff();
            var customer = JObject.FromObject(new { CUSID = "CS" + Api.Unique(), NAME = "Sale Cust", ADDRESS = "Patan", MOBILE = "0299" });
            var kot = await Sell(c, customer, 7);

            using (var pos = Pos())
            {
                var main = pos.QuerySingle("SELECT BILLTOVAT, DIVISION, NETAMNT FROM RMD_KOTMAIN WHERE KOTID = @kot", new { kot });
                // NETAMNT is the 6000 rate plus 13% VAT: 6000 × 0.13 = 780, and 6000 + 780 = 6780.
                // BILLTOVAT holds the customer id.
                Assert.Equal(((string)customer["CUSID"], "MMX", 6780m), ((string)main.BILLTOVAT, (string)main.DIVISION, (decimal)main.NETAMNT));
                var prod = pos.QuerySingle("SELECT MCODE, RATE, VAT, WAITERNAME FROM RMD_KOTPROD WHERE KOTID = @kot", new { kot });
                // WAITERNAME joins the salesman and employee ids from Sell, 1 and 2, with a comma.
                Assert.Equal(("SR001", 6000m, 780m, "1,2"), ((string)prod.MCODE, (decimal)prod.RATE, (decimal)prod.VAT, (string)prod.WAITERNAME));
            }
            // A new sale is ACTIVE on the POS side and is listed as pending.
            Assert.Equal("ACTIVE", Status(kot));
            Assert.True(await Pending(c, kot));

            var sale = new { TranId = kot, customer, series = new { MappingCode = "SR001", ServiceId = 7, ServiceCount = 5 } };
            await Post(c, "api/CancelSeriesSale", new { mode = "cancel", data = sale });
            // Cancelling changes both the POS status and the Cancelled flag in MongoDB, and takes
            // the sale off the pending list.
            Assert.Equal("CANCELLED", Status(kot));
            Assert.True(Sale(kot)["Cancelled"].AsBoolean);
            Assert.False(await Pending(c, kot));
            // A second cancel is refused, and the message names the current status.
            Assert.Equal("Series sale is already CANCELLED", (string)(await Post(c, "api/CancelSeriesSale", new { mode = "cancel", data = sale }, false))["result"]);

            // Sales billed at the same moment get bills of their own.
            var kots = await Task.WhenAll(Enumerable.Range(0, 6).Select(i => Sell(c, JObject.FromObject(new { CUSID = "CS" + Api.Unique(), NAME = "Sale Cust " + i }), 7)));
            // Six concurrent sales must get six distinct KOTIDs. Each uses its own customer, so
            // the lookup in Sell finds its own sale.
            Assert.Equal(6, kots.Distinct().Count());
        }

        [Fact]
        public async Task SeriesSaleIsActivatedOnlyWhenPosBilledItWithReference()
        {
            using var api = new Api();
            var c = await api.Staff();
            var customer = JObject.FromObject(new { CUSID = "CA" + Api.Unique(), NAME = "Act Cust" });
            var kot = await Sell(c, customer, 7);

            // A BILLED status with no reference does not activate the sale, so it stays pending.
            SetStatus(kot, "BILLED", null);
            Assert.True(await Pending(c, kot));

            // With a reference in REMARKS the sale is activated, and the reference is stored as
            // ActivationRefNo.
            SetStatus(kot, "BILLED", "SI-" + kot);
            Assert.False(await Pending(c, kot));
            var doc = Sale(kot);
            Assert.Equal((true, "SI-" + kot), (doc["Activated"].AsBoolean, doc["ActivationRefNo"].AsString));

            // Once the POS has billed the sale, cancelling it is refused.
            var refused = await Post(c, "api/CancelSeriesSale", new { mode = "cancel", data = new { TranId = kot, customer } }, false);
            Assert.Equal("Series sale is already BILLED", (string)refused["result"]);
        }

        [Fact]
        public async Task BillingAppointmentUsesActivatedPackageAndChargesTheRest()
        {
            using var api = new Api();
            var c = await api.Staff();
            var (customer, line) = await Clinic();
            int svc = (int)line["SERVICE"]["SERVICEID"];
            // The package is for this very service and covers a single session.
            var saleKot = await Sell(c, customer, svc, count: 1);

            // A package not yet billed by the POS is not used: the session is charged.
            var first = await Bill(c, await Book(c, customer, line, "10:00 AM"));
            // The package is not yet activated, so the line is charged at the service rate of 1500
            // and no session is consumed.
            Assert.Equal(1500m, Scalar<decimal>("SELECT RATE FROM RMD_KOTPROD WHERE KOTID = @first", new { first }));
            Assert.Equal(0, Sale(saleKot)["Consumed"].AsInt32);

            // Once billed, its one session covers the first line (stock settlement); the second is charged.
            SetStatus(saleKot, "BILLED", "SI-" + saleKot);
            // The fiscal id from the POS function becomes part of the stock settlement voucher
            // number.
            var phiscal = Scalar<string>("SELECT DBO.GetPhiscalId()");
            var schedule = await Book(c, customer, line, "11:00 AM", "02:00 PM");
            const string seq = "SELECT CurNo FROM RMD_SEQUENCES WHERE VNAME = 'StockSettlement' AND DIVISION = 'MMX' AND PhiscalID = @phiscal";
            // The StockSettlement counter is read before billing. Billing should then make voucher
            // DM{curNo}-MMX-{phiscal} and raise the counter.
            int curNo = Scalar<int>(seq, new { phiscal });
            var kot = await Bill(c, schedule);

            using var pos = Pos();
            // Only the second line, SNO 2 at 02:00 PM, is on the KOT, because the package covers
            // the first. 1500 + 13% VAT = 1500 + 195 = 1695.
            var charged = pos.Query("SELECT SNO, KOTTIME, NAMNT FROM RMD_KOTPROD WHERE KOTID = @kot", new { kot }).Single();
            Assert.Equal((2, "02:00 PM", 1695m), ((int)charged.SNO, (string)charged.KOTTIME, (decimal)charged.NAMNT));
            Assert.Equal(("ACTIVE", 1695m), (Status(kot), pos.ExecuteScalar<decimal>("SELECT NETAMNT FROM RMD_KOTMAIN WHERE KOTID = @kot", new { kot })));

            var doc = Sale(saleKot);
            // The consumption record points at the stock settlement voucher, not at the KOT.
            var vchrno = doc["ConsumedInfo"][0]["TranId"].AsString;
            Assert.Equal((1, $"DM{curNo}-MMX-{phiscal}"), (doc["Consumed"].AsInt32, vchrno));
            // 20 ML gel at 2.5 + 13% VAT, one mask at 120 without VAT
            Assert.Equal(176.5m, pos.ExecuteScalar<decimal>("SELECT NETAMNT FROM INVMAIN WHERE VCHRNO = @vchrno", new { vchrno }));
            var used = pos.Query("SELECT MCODE, CHALANNO FROM INVPROD WHERE VCHRNO = @vchrno ORDER BY MCODE", new { vchrno }).Select(r => $"{r.MCODE}:{r.CHALANNO}");
            // Both materials carry the package's activation reference as CHALANNO; the rows are
            // sorted by MCODE so the order is fixed.
            Assert.Equal(new[] { "RM001:SI-" + saleKot, "RM002:SI-" + saleKot }, used);
            Assert.True(Scalar<int>(seq, new { phiscal }) > curNo);
        }

        [Fact]
        public async Task CancelBillCancelsActiveBillAndRefusesBilledOrMissing()
        {
            using var api = new Api();
            var c = await api.Staff();
            var (customer, line) = await Clinic();
            var schedule = await Book(c, customer, line, "03:00 PM");

            // A schedule that was never billed has no KOT, so the cancel is refused.
            var missing = await Post(c, "api/CancelBill", new { mode = "cancel", data = schedule }, false);
            Assert.Equal("Bill Info for this Appointment is not found", (string)missing["result"]);

            var kot = await Bill(c, schedule);
            await Post(c, "api/CancelBill", new { mode = "cancel", data = schedule });
            // Cancelling an ACTIVE bill sets the POS status to CANCELED and clears KOTID and
            // billableSchedule on the schedule.
            Assert.Equal("CANCELED", Status(kot));
            var doc = Col("Schedule").Find(new BsonDocument("_id", (int)schedule["ScheduleId"])).First();
            Assert.Equal((0, 0), (doc["KOTID"].AsInt32, doc["billableSchedule"].AsInt32));

            // The cleared schedule can be billed again, and it gets a new KOT.
            var again = await Bill(c, schedule);
            Assert.NotEqual(kot, again);
            SetStatus(again, "BILLED", "SI-" + again);
            // Once the POS has billed it, the cancel is refused and the status stays BILLED.
            var refused = await Post(c, "api/CancelBill", new { mode = "cancel", data = schedule }, false);
            Assert.Equal("Bill for this Appointment is already saved.", (string)refused["result"]);
            Assert.Equal("BILLED", Status(again));
        }
    }
}
