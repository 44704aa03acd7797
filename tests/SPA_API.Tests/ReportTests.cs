/*
 * Exercises the api/GetReport endpoint and the saves that feed it. Each test seeds records
 * straight into the database through Api.Db, or through api/saveTreatment. It then posts a report
 * name with its parameters and compares one field of the returned rows. Every test tags its
 * records with a fresh suffix u and picks dates through FreeDate, so the expected lists can be
 * matched exactly or filtered out of rows left by other runs. The projected values are sorted
 * before comparing, so the order the report returns does not matter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SPA_API.Models;
using Xunit;

namespace SPA_API.Tests
{
    public class ReportTests
    {
        private static readonly Random Rnd = new Random();

        /// <summary>
        /// Yields a nine-digit id from 100,000,000 to 999,999,999 for schedules, employees,
        /// services and sales.
        /// </summary>
        private static int Id() => 100_000_000 + Rnd.Next(900_000_000);

        /// <summary>
        /// A UTC midnight from 1 January 2040 up to 4,999 days later, so the date ranges checked
        /// below fall on days that ordinary bookings and messages are unlikely to use.
        /// </summary>
        private static DateTime FreeDate() => new DateTime(2040, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(Rnd.Next(5000));

        private static async Task<JArray> Report(HttpClient c, string name, object param)
        {
            // Posts the report name as rName and its parameters as rParam, and requires 200; the
            // body must be a JSON array, otherwise the cast throws and the test fails.
            var res = await c.PostAsync("api/GetReport", Api.Json(new { rName = name, rParam = param }));
            Assert.Equal(HttpStatusCode.OK, res.StatusCode);
            return (JArray)await Api.Read(res);
        }

        /// <summary>
        /// One service line booked from 10:00 AM to 11:00 AM at rate 100; the reports are checked
        /// per line, so a booking with two lines yields two rows.
        /// </summary>
        private static ScheduleDetails Line(Service s, Employee e, Room r) =>
            new ScheduleDetails { SERVICE = s, EMPLOYEE = e, ROOM = r, STARTTIME = "10:00 AM", ENDTIME = "11:00 AM", RATE = 100 };

        /// <summary>
        /// Inserts the booking straight into the Schedule collection, not through the API, with its
        /// own random id and GUID and the entry date equal to the booking date.
        /// </summary>
        private static Task Book(Customer c, DateTime date, params ScheduleDetails[] lines) =>
            Api.Db.GetCollection<ScheduleInterface>("Schedule").InsertOneAsync(new ScheduleInterface
            { ScheduleId = Id(), GUID = Guid.NewGuid().ToString(), CUSTOMER = c, DATE = date, ENTRYDATE = date, UserId = "admin", multipleServiceList = lines.ToList() });

        [Fact]
        public async Task BookingReportsSelectByCustomerEmployeeRoomServiceAndDates()
        {
            using var api = new Api();
            var client = await api.Staff();
            var u = Api.Unique();
            var d1 = FreeDate();
            var d2 = d1.AddDays(3);
            var (c1, c2) = (new Customer { CUSID = "C1" + u, NAME = "Cus1" + u }, new Customer { CUSID = "C2" + u, NAME = "Cus2" + u });
            var (e1, e2) = (new Employee { EMPLOYEEID = Id(), NAME = "Emp1" + u }, new Employee { EMPLOYEEID = Id(), NAME = "Emp2" + u });
            var (r1, r2) = (new Room { ROOMNO = "R1" + u }, new Room { ROOMNO = "R2" + u });
            var (s1, s2) = (new Service { SERVICEID = Id(), DESCRIPTION = "Svc1" + u }, new Service { SERVICEID = Id(), DESCRIPTION = "Svc2" + u });
            // Four lines in all: c1 on d1 with (s1,e1,r1) and (s2,e2,r2), c2 on d2 with
            // (s1,e1,r1), and c1 on d2 with (s2,e1,r2); each expected list below is read off these
            // lines.
            await Book(c1, d1, Line(s1, e1, r1), Line(s2, e2, r2));
            await Book(c2, d2, Line(s1, e1, r1));
            await Book(c1, d2, Line(s2, e1, r2));

            // Builds the parameter dictionary from the filter key plus Date1 and Date2, then
            // returns the chosen field of each row, sorted.
            async Task<string[]> Rows(string name, string key, object id, DateTime from, DateTime to, string field) =>
                (await Report(client, name, new Dictionary<string, object> { { key, id }, { "Date1", from }, { "Date2", to } }))
                    .Select(x => (string)x[field]).OrderBy(x => x).ToArray();

            // A range of d1 to d1 returns d1's rows, so both ends of the range count: c1 has two
            // lines that day, served by e1 and e2.
            Assert.Equal(new[] { "Emp1" + u, "Emp2" + u }, await Rows("customerReport", "CUSID", c1.CUSID, d1, d1, "EMPLOYEE"));
            // Widening the range to d2 adds the line of c1's third booking, again served by e1.
            Assert.Equal(new[] { "Emp1" + u, "Emp1" + u, "Emp2" + u }, await Rows("customerReport", "CUSID", c1.CUSID, d1, d2, "EMPLOYEE"));
            // e1 serves the first line of c1's d1 booking, c2's booking and c1's d2 booking,
            // giving Cus1 twice and Cus2 once.
            Assert.Equal(new[] { "Cus1" + u, "Cus1" + u, "Cus2" + u }, await Rows("employeeReport", "EMPLOYEEID", e1.EMPLOYEEID, d1, d2, "CUSTOMER"));
            Assert.Equal(new[] { "Svc1" + u }, await Rows("employeeReport", "EMPLOYEEID", e1.EMPLOYEEID, d1, d1, "SERVICE"));
            // Room r2 is on c1's second d1 line and on c1's d2 line, both with s2.
            Assert.Equal(new[] { "Svc2" + u, "Svc2" + u }, await Rows("roomReport", "ROOMNO", r2.ROOMNO, d1, d2, "SERVICE"));
            Assert.Equal(new[] { "Cus1" + u, "Cus2" + u }, await Rows("serviceReport", "SERVICEID", s1.SERVICEID, d1, d2, "CUSTOMER"));
            // Days after d2 hold none of these bookings, so the list is empty.
            Assert.Empty(await Rows("serviceReport", "SERVICEID", s1.SERVICEID, d2.AddDays(1), d2.AddDays(9), "CUSTOMER"));
        }

        [Fact]
        public async Task SeriesReportListsTheConsumptionOfOneCustomersPackage()
        {
            using var api = new Api();
            var client = await api.Staff();
            var u = Api.Unique();
            var (c1, c2) = (new Customer { CUSID = "C1" + u }, new Customer { CUSID = "C2" + u });
            var (m1, m2) = (new Series { MappingCode = "M1" + u }, new Series { MappingCode = "M2" + u });
            var sales = Api.Db.GetCollection<SeriesSales>("SeriesSales");
            // Builds a sale whose Consumed count equals the number of consumption ids given, with
            // one SeriesConsumption dated today per id.
            SeriesSales Sale(Customer c, Series s, params string[] used) => new SeriesSales
            {
                TranId = Id(), TrnDate = DateTime.UtcNow.Date, customer = c, series = s, Activated = true, Consumed = used.Length,
                ConsumedInfo = used.Select(t => new SeriesConsumption { TranId = t, TrnDate = DateTime.UtcNow.Date, Service = "Svc", Employee = "Emp", Room = "R", StartTime = "10:00 AM", EndTime = "11:00 AM" }).ToList()
            };
            // c1 holds packages m1 and m2 and c2 holds m1; only the sale matching both c1 and m1
            // has consumptions A and B, so the report must filter on customer and mapping code
            // together.
            await sales.InsertManyAsync(new[] { Sale(c1, m1, "A" + u, "B" + u), Sale(c1, m2, "C" + u), Sale(c2, m1, "D" + u) });

            var rows = await Report(client, "seriesReport", new { CUSID = c1.CUSID, MappingCode = m1.MappingCode });
            Assert.Equal(new[] { "A" + u, "B" + u }, rows.Select(x => (string)x["TranId"]).OrderBy(x => x));
        }

        [Fact]
        public async Task FollowUpReportListsTreatmentsDueThatDay()
        {
            using var api = new Api();
            var client = await api.Staff();
            // An eight-digit number that ends every mobile below, so this test's rows can be
            // picked out by suffix.
            var u = Rnd.Next(10_000_000, 99_999_999).ToString();
            var d = FreeDate();
            // Follow-ups fall due on d+7 for A (d plus 7), B (d+2 plus 5) and E (d at 15:30 plus
            // 7). C is dated d+7 with period 0, and D falls due on d+8; neither is expected.
            foreach (var (date, period, mobile) in new[] { (d, 7, "A"), (d.AddDays(2), 5, "B"), (d.AddDays(7), 0, "C"), (d, 8, "D"), (d.AddHours(15.5), 7, "E") })
            {
                var t = JObject.FromObject(new
                {
                    ScheduleId = Id(), DATE = date.ToString("s"), FollowUpPeriod = period,
                    Patient = new { CUSID = "C" + u, NAME = "Pat" + u, MOBILE = mobile + u }, Healer = new { EMPLOYEEID = 1, NAME = "Healer" }
                });
                // The treatment goes as JSON in a multipart part named data.
                var res = await client.PostAsync("api/saveTreatment", new MultipartFormDataContent { { new StringContent(t.ToString()), "data" } });
                Assert.Equal(HttpStatusCode.OK, res.StatusCode);
            }
            var rows = await Report(client, "followupreport", new { Date1 = d.AddDays(7) });
            // Rows from other tests are dropped by the mobile suffix; a null mobile is skipped
            // rather than throwing.
            Assert.Equal(new[] { "A" + u, "B" + u, "E" + u }, rows.Select(x => (string)x["Mobile"]).Where(m => m?.EndsWith(u) == true).OrderBy(x => x));
        }

        [Fact]
        public async Task MessageReportListsTheMessagesOfTheDates()
        {
            using var api = new Api();
            var client = await api.Staff();
            var u = Api.Unique();
            var d = FreeDate();
            // Messages dated d, d+1 and d+3, each text tagged with u and its day of the month.
            await Api.Db.GetCollection<Messages>("MESSAGE").InsertManyAsync(new[] { d, d.AddDays(1), d.AddDays(3) }.Select(x =>
                new Messages { id = Id(), messageSend = "Text" + u + x.Day, mobile = "9800000000", customerName = "Cus" + u, status = "new", date = x }));

            // The range d to d+2 includes the first two messages and leaves out the one on d+3.
            var rows = await Report(client, "messageReport", new { Date1 = d, Date2 = d.AddDays(2) });
            Assert.Equal(new[] { "Text" + u + d.Day, "Text" + u + d.AddDays(1).Day }.OrderBy(x => x),
                rows.Select(x => (string)x["messageSend"]).Where(m => m?.Contains(u) == true).OrderBy(x => x));
        }

        [Fact]
        public async Task ActivityLogListsTheSavesOfTheFormAndDates()
        {
            using var api = new Api();
            var client = await api.Staff();
            var u = Rnd.Next(10_000_000, 99_999_999).ToString();
            // Saved through the API, so that the save itself writes the activity log entry read
            // below.
            var t = JObject.FromObject(new { ScheduleId = Id(), Patient = new { CUSID = "C" + u, NAME = "Pat" + u, MOBILE = "98" + u }, Healer = new { EMPLOYEEID = 1, NAME = "Healer" } });
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("api/saveTreatment", new MultipartFormDataContent { { new StringContent(t.ToString()), "data" } })).StatusCode);

            var today = DateTime.Today;
            // Keeps only rows whose formId starts with this patient's name, which marks the entry
            // written by the save above.
            async Task<JToken[]> Mine(object p) => (await Report(client, "activityLog", p)).Where(x => ((string)x["formId"])?.StartsWith("Pat" + u) == true).ToArray();
            // With the Treatment Master form filter, exactly one row matches, logged as NEW by
            // admin today.
            var row = (await Mine(new { Date1 = today, Date2 = today, form = "Treatment Master" })).Single();
            Assert.Equal(("NEW", "admin", today.ToString("dd-MMM-yyyy")), ((string)row["activity"], (string)row["user"], (string)row["date"]));
            // Without a form filter, the same single row comes back.
            Assert.Single(await Mine(new { Date1 = today, Date2 = today }));
            // Another form name, or a range after today, leaves it out.
            Assert.Empty(await Mine(new { Date1 = today, Date2 = today, form = "Schedule Master" }));
            Assert.Empty(await Mine(new { Date1 = today.AddDays(1), Date2 = today.AddDays(2), form = "Treatment Master" }));
        }
    }
}
