/*
 * Integration tests for the staff appointment endpoints, run against the in-process Api and its
 * MongoDB. Seed writes an isolated room, employee, 60-minute service and customer at LTP on a
 * random far-future day, so bookings from other tests or runs rarely share a slot. Booking builds
 * a one-line SaveSchedule payload, Hold runs ValidateSchedule, and Ids pulls schedule ids out of
 * any response. The tests cover clash and opening-hour checks, temporary holds and their expiry,
 * booking, editing and holidays, calendars, free slots, upcoming lists, server-sent notifications,
 * SMS and the e-mail outbox.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SPA_API.Dtos;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;
using Xunit;
using static System.Net.HttpStatusCode;

namespace SPA_API.Tests
{
    /// <summary>Appointments: calendar, slots, booking, SMS, e-mail and live notifications.</summary>
    public class AppointmentTests
    {
        private static readonly Random Rnd = new Random();
        private static string G() => Guid.NewGuid().ToString();
        /// <summary>
        /// Ids run from 100000 up to 899999999, so seeded employees and services rarely share an id
        /// with existing documents.
        /// </summary>
        private static int Id() => Rnd.Next(100000, 900000000);
        private static Task Put<T>(string name, T doc) => Api.Db.GetCollection<T>(name).InsertOneAsync(doc);
        /// <summary>
        /// Adds minutes to a clock time and formats the result as 12-hour "hh:mm tt". For example,
        /// "10:00 AM" gives "11:00 AM", and "02:00 PM" with 90 gives "03:30 PM".
        /// </summary>
        private static string End(string start, int min = 60) => DateTime.Parse(start).AddMinutes(min).ToString("hh:mm tt");

        /// <summary>
        /// Ids and names of one Seed call: Emp and Svc are numeric, Room and Cus are "R" and "C"
        /// plus the run's unique suffix, and Date is the booking day.
        /// </summary>
        private sealed class Setup { public int Emp, Svc; public string Room, Cus, Mobile, Name; public DateTime Date; }

        // A room, an employee, a 60-minute service using both and a customer, in LTP, on a day of their own.
        private static async Task<Setup> Seed(string mobile = null, DateTime? date = null)
        {
            var u = Api.Unique();
            // Without a date, the day falls 1500 to 4499 days ahead, since Rnd.Next(3000) gives 0
            // to 2999. Tests that need a shared day pass s.Date on.
            var s = new Setup { Emp = Id(), Svc = Id(), Room = "R" + u, Cus = "C" + u, Name = "Facial " + u,
                Mobile = mobile ?? "01" + u, Date = date ?? DateTime.UtcNow.Date.AddDays(1500 + Rnd.Next(3000)) };
            var ltp = new OutletDto { branchId = "LTP" };
            await Put("Room", new Room { ROOMNO = s.Room, branch = ltp });
            await Put("Employees", new Employee { EMPLOYEEID = s.Emp, branch = ltp });
            await Put("Service", new Service { SERVICEID = s.Svc, DESCRIPTION = s.Name, MappingCode = "SV001", TIMEDURATION_MIN = 60,
                branches = new[] { ltp }, employees = new[] { new IdNameDtos<int> { id = s.Emp } }, rooms = new[] { new IdNameDtos<string> { id = s.Room } } });
            await Put("Customer", new Customer { CUSID = s.Cus, NAME = "Cust " + s.Cus, MOBILE = s.Mobile });
            return s;
        }

        /// <summary>
        /// Midnight of the day as "yyyy-MM-ddT00:00:00", the form the date fields below expect.
        /// </summary>
        private static string Day(DateTime d) => d.ToString("yyyy-MM-dd'T'00:00:00");
        private static object Svc(Setup s) => new { SERVICEID = s.Svc, DESCRIPTION = s.Name, MappingCode = "SV001", TIMEDURATION_MIN = 60 };

        /// <summary>
        /// An id of 0 makes an "add", any other id an "edit" of that schedule. The single service
        /// line joins the seed's service, employee and room from start to start + min.
        /// </summary>
        private static object Booking(Setup s, string guid, string start, int min = 60, int id = 0, bool overrideHoliday = false, DateTime? date = null) => new
        {
            mode = id == 0 ? "add" : "edit",
            data = new
            {
                ScheduleId = id, GUID = guid, OverrideHoliday = overrideHoliday, DATE = Day(date ?? s.Date),
                CUSTOMER = new { CUSID = s.Cus, NAME = "Cust " + s.Cus, MOBILE = s.Mobile }, branch = new { branchId = "LTP" },
                multipleServiceList = new[] { new { SERVICE = Svc(s), EMPLOYEE = new { EMPLOYEEID = s.Emp }, ROOM = new { ROOMNO = s.Room }, STARTTIME = start, ENDTIME = End(start, min) } }
            }
        };

        /// <summary>
        /// Fails with the URL, status and response body when the status differs from expect, then
        /// returns the parsed body.
        /// </summary>
        private static async Task<JToken> Post(HttpClient c, string url, object body, HttpStatusCode expect = OK)
        {
            var res = await c.PostAsync(url, Api.Json(body));
            var json = await Api.Read(res);
            Assert.True(expect == res.StatusCode, $"{url}: {res.StatusCode} {json}");
            return json;
        }

        /// <summary>
        /// Books with a fresh GUID and returns the new schedule id, which SaveSchedule gives in
        /// "result".
        /// </summary>
        private static async Task<int> Book(HttpClient c, Setup s, string start, int min = 60, DateTime? date = null) =>
            (int)(await Post(c, "api/SaveSchedule", Booking(s, G(), start, min, date: date)))["result"];

        private static async Task<string> Refusal(HttpClient c, object booking) => (string)(await Post(c, "api/SaveSchedule", booking, BadRequest))["result"];

        // ValidateSchedule of an hour for the customer, employee (service, date) and room given: null when held, else the refusal.
        private static async Task<string> Hold(HttpClient c, Setup cus, Setup emp, Setup room, string start, string guid = null)
        {
            // The date comes from emp, so the check looks at that setup's seeded day. Only the
            // GUID is under the caller's control; serviceGuid is always fresh.
            var res = await c.PostAsync("api/ValidateSchedule", Api.Json(new { mode = "add", data = new {
                CustomerId = cus.Cus, EmployeeId = emp.Emp, RoomNo = room.Room, Date = Day(emp.Date), STARTTIME = start, ENDTIME = End(start),
                GUID = guid ?? G(), serviceGuid = G(), Service = Svc(emp) } }));
            return res.IsSuccessStatusCode ? null : (string)(await Api.Read(res))["message"];
        }

        // Every schedule id in an answer, in any casing.
        private static int[] Ids(JToken t) =>
            Regex.Matches(t.ToString(Formatting.None), "\"(?i:scheduleId|_id)\":(\\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToArray();

        /// <summary>
        /// Returns the messageSend text of the first MESSAGE document with that mobile and status,
        /// or null when there is none.
        /// </summary>
        private static string Sms(string mobile, string status) => Api.Db.GetCollection<BsonDocument>("MESSAGE")
            .Find(new BsonDocument { { "mobile", mobile }, { "status", status } }).FirstOrDefault()?["messageSend"].AsString;

        [Fact]
        public async Task GetGuidGivesANewIdEachTime()
        {
            using var api = new Api();
            var c = await api.Staff();
            async Task<Guid> Next() => Guid.Parse((string)(await Api.Read(await c.GetAsync("api/GetGuid")))["guid"]);
            // Two calls must give different GUIDs.
            Assert.NotEqual(await Next(), await Next());
        }

        [Fact]
        public async Task ValidateScheduleHoldsAndRefusesClashesAndClosedHours()
        {
            using var api = new Api();
            var c = await api.Staff();
            var s = await Seed();
            // o shares s's day but has its own employee, room and customer, so each Hold below
            // borrows exactly one of s's resources.
            var o = await Seed(date: s.Date);
            await Book(c, s, "10:00 AM");
            // s is booked 10:00 to 11:00, so an hour from 10:30 overlaps. It is refused for s's
            // employee, then s's room, then s's customer.
            Assert.Contains("Employee", await Hold(c, o, s, o, "10:30 AM"));
            Assert.Contains("ROOM", await Hold(c, o, o, s, "10:30 AM"));
            Assert.Contains("Customer", await Hold(c, s, o, o, "10:30 AM"));
            // 08:00 AM starts before opening; a 05:30 PM start runs to 06:30 PM and is refused as
            // ending after closing.
            Assert.Contains("before the Clinic Opens", await Hold(c, o, o, o, "08:00 AM"));
            Assert.Contains("after the Clinic Closes", await Hold(c, o, o, o, "05:30 PM"));

            // A hold blocks its slot until released, or ten minutes old.
            var guid = G();
            // A hold on o's employee from 02:00 to 03:00 PM; the next call then finds that
            // employee busy at 02:30 through the hold alone.
            Assert.Null(await Hold(c, o, o, o, "02:00 PM", guid));
            Assert.Contains("Employee", await Hold(c, s, o, s, "02:30 PM"));
            // Releasing the hold by its GUID frees the 02:30 hour for o's employee again.
            await Post(c, "api/DeleteTempSchedule", new { mode = "delete", data = new { GUID = guid } });
            Assert.Null(await Hold(c, s, o, s, "02:30 PM", guid));
            // A hold on s's employee from 04:00 to 05:00 PM whose TrnDate is 11 minutes old, just
            // past the ten-minute limit, so it no longer blocks.
            await Put("TempSchedule", new TempScheduleDetails { TrnDate = DateTime.UtcNow.AddMinutes(-11),
                DATE = s.Date, GUID = G(), EMPLOYEE = new Employee { EMPLOYEEID = s.Emp }, STARTTIME = "04:00 PM", ENDTIME = "05:00 PM" });
            Assert.Null(await Hold(c, s, s, s, "04:00 PM", guid));

            // Only a booking's own line for the employee or room keeps them busy.
            var p = await Seed(date: s.Date);
            var q = await Seed(date: s.Date);
            // One booking of two lines: p's employee and room 12:00 to 01:00 PM, and q's employee
            // and room 01:00 to 02:00 PM, under p's customer.
            var two = JObject.FromObject(Booking(p, G(), "12:00 PM"));
            ((JArray)two["data"]["multipleServiceList"]).Add(JObject.FromObject(Booking(q, G(), "01:00 PM"))["data"]["multipleServiceList"][0]);
            await Post(c, "api/SaveSchedule", two);
            // At 01:00 PM, p's employee and room are free even though their booking has a line
            // running then. q's customer is not this booking's customer, so it is free too.
            Assert.Null(await Hold(c, q, p, p, "01:00 PM"));
        }

        [Fact]
        public async Task SaveScheduleBooksEditsAndRefusesDuplicatesAndHolidays()
        {
            using var api = new Api();
            var c = await api.Staff();
            var s = await Seed();
            var guid = G();
            // The GUID is kept so the next booking can reuse it.
            var first = (int)(await Post(c, "api/SaveSchedule", Booking(s, guid, "10:00 AM")))["result"];
            var second = await Book(c, s, "02:00 PM");
            // Reusing an existing booking's GUID is refused as a duplicate, even at a different
            // time.
            Assert.Equal("Duplicate Entry", await Refusal(c, Booking(s, guid, "04:00 PM")));

            // A one-day holiday for s's employee on s's date; finally removes it so later tests on
            // that employee are unaffected.
            var holiday = new Holiday { HOLIDAYID = Id(), BEGINDATE = s.Date, ENDDATE = s.Date, EmployeeList = new[] { s.Emp } };
            await Put("Holiday", holiday);
            try
            {
                Assert.Equal("Employee will not be available on selected date.", await Refusal(c, Booking(s, G(), "04:00 PM")));
                // The same booking goes through when OverrideHoliday is set.
                await Post(c, "api/SaveSchedule", Booking(s, G(), "04:00 PM", overrideHoliday: true));
            }
            finally { await Api.Db.GetCollection<Holiday>("Holiday").DeleteOneAsync(new BsonDocument("_id", holiday.HOLIDAYID)); }

            // Passing the first booking's id makes this an edit that moves it to 11:30 AM.
            await Post(c, "api/SaveSchedule", Booking(s, guid, "11:30 AM", id: first));
            // The check-in time is the one logged for this booking, not for one whose id starts alike.
            var logs = Api.Db.GetCollection<BsonDocument>("UserActivityLog");
            // Two EDIT logs setting STATUS to 1 on the booking's day. One has the booking id
            // followed by a 0 at 09:00, the other the exact id at 10:15. Negative _ids keep them
            // apart from logs the API writes.
            foreach (var (doc, time) in new[] { ($"Other ({first}0)", "09:00:00"), ($"Cust ({first})", "10:15:00") })
                await logs.InsertOneAsync(new BsonDocument { { "_id", -Id() }, { "formName", "Schedule Master" }, { "activity", "EDIT" }, { "documentId", doc },
                    { "audits", new BsonArray { new BsonDocument { { "FieldName", "STATUS" }, { "NewValue", 1 } } } }, { "date", s.Date }, { "time", time } });
            var loaded = await Post(c, "api/loadScheduleById", new { data = new { sid = first.ToString() } });
            Assert.Equal("11:30 AM", (string)loaded["result"]["multipleServiceList"][0]["STARTTIME"]);
            // Only the 10:15 log matches the exact id, so the check-in time ends with 10:15 AM.
            Assert.EndsWith("10:15 AM", (string)loaded["result"]["checkInTime"]);
            await Post(c, "api/DeleteSchedule", new { mode = "delete", data = new { ScheduleId = second, CUSTOMER = new { NAME = "x" } } });
            // A deleted schedule loads as a null result.
            Assert.Equal(JTokenType.Null, (await Post(c, "api/loadScheduleById", new { data = new { sid = second.ToString() } }))["result"].Type);
        }

        [Fact]
        public async Task SaveAppointmentTakesServicesFirstEmployeeAndRoom()
        {
            using var api = new Api();
            var s = await Seed();
            // Posted with a client that has no staff login. The request gives only the service,
            // outlet, date and time; no employee, room or end time.
            var id = (int)(await Post(api.CreateClient(), "api/SaveAppointment", new { mode = "add", guid = G(), customerId = s.Cus, outletId = "LTP",
                serviceId = s.Svc, scheduleId = 0, appointmentDate = s.Date.ToString("yyyy-MM-dd"), appointmentTime = "11:00 AM" }))["result"];

            var line = (await Post(await api.Staff(), "api/loadScheduleById", new { data = new { sid = id.ToString() } }))["result"]["multipleServiceList"][0];
            // The line takes the service's seeded employee and room, and its end is 11:00 + 60
            // minutes, given as "12:00" without AM or PM.
            Assert.Equal((s.Emp, s.Room, "12:00"), ((int)line["EMPLOYEE"]["EMPLOYEEID"], (string)line["ROOM"]["ROOMNO"], (string)line["ENDTIME"]));
        }

        [Fact]
        public async Task CalendarsShowBookingsOfTheirDateBranchAndCustomer()
        {
            using var api = new Api();
            var c = await api.Staff();
            var s = await Seed();
            // Three bookings on s's day, added out of time order, plus one the next day that no
            // day view may show.
            var mine = new[] { await Book(c, s, "11:00 AM"), await Book(c, s, "02:00 PM"), await Book(c, s, "9:30 AM") };
            var nextDay = await Book(c, s, "10:00 AM", date: s.Date.AddDays(1));
            var day = Day(s.Date);

            // The hit filter must return every booking of the day and not the next-day one. The
            // miss filter must return none of the day's bookings.
            async Task Shows(string url, object hit, object miss)
            {
                var found = Ids(await Post(c, url, hit));
                Assert.True(mine.All(found.Contains) && !found.Contains(nextDay), url);
                Assert.Empty(Ids(await Post(c, url, miss)).Intersect(mine));
            }
            await Shows("api/GetScheduleList", new { FDate = day, outletId = "LTP" }, new { FDate = day, outletId = "PKR" });
            await Shows("api/GetScheduleList", new { FDate = day, EMPLOYEEID = s.Emp }, new { FDate = day, EMPLOYEEID = s.Emp + 1 });
            await Shows("api/GetScheduleList", new { FDate = day, ROOMNO = s.Room }, new { FDate = day, ROOMNO = "no" + s.Room });
            await Shows("api/GetEmpScheduleList", new { FDate = day, branches = new[] { "LTP" }, CUSID = s.Cus }, new { FDate = day, branches = new[] { "PKR" }, CUSID = s.Cus });
            await Shows("api/GetRoomScheduleList", new { FDate = day, branchId = "LTP", CUSID = s.Cus }, new { FDate = day, branchId = "LTP", CUSID = "no" + s.Cus });
            await Shows("api/GetCustomerSchedule", new { FDate = day, CUSID = s.Cus }, new { FDate = day, CUSID = "no" + s.Cus });
            Assert.Equal(s.Cus, (string)(await Post(c, "api/GetCustomerSchedule", new { CUSID = s.Cus }))["customer"]["cusid"]);

            // The employee calendar splits each start time up and keeps the bookings in start-time order.
            var times = (await Post(c, "api/GetEmpScheduleList", new { FDate = day, branches = new[] { "LTP" }, CUSID = s.Cus }))
                .SelectMany(d => d["EMPLOYEES"]).Single(e => (int)e["EMPLOYEEID"] == s.Emp)["BOOKEDTIMES"];
            // Order follows start time, not insertion, and "9:30 AM" comes back zero-padded.
            // STARTTIME keeps its AM or PM, and AMPM repeats it.
            Assert.Equal(new[] { "09:30AM AM", "11:00AM AM", "02:00PM PM" }, times.Select(t => $"{t["STARTTIME"]} {t["AMPM"]}"));
        }

        [Fact]
        public async Task FreeSlotsSkipBookingsEvenLongerThanTheService()
        {
            using var api = new Api();
            var c = await api.Staff();
            var s = await Seed();
            await Book(c, s, "10:00 AM");
            // Bookings fill 10:00 to 11:00 AM and 02:00 to 03:30 PM, the second longer than the
            // 60-minute service.
            await Book(c, s, "02:00 PM", 90);
            var req = new { customerId = s.Cus, outletId = "LTP", serviceId = s.Svc, appointmentDate = Day(s.Date) };
            var slots = (await Post(c, "api/getTimeSlotForAppointment", req).WaitAsync(TimeSpan.FromSeconds(30)))["result"];
            // Hourly starts that do not overlap either booking: after the 90-minute one, the next
            // slot begins at its end, 03:30 PM. The list stops at 04:30 PM.
            var free = new[] { "09:00 AM", "11:00 AM", "12:00 PM", "01:00 PM", "03:30 PM", "04:30 PM" };
            Assert.Equal(free, slots.Select(x => (string)x["fromTime"]));
            slots = (await Post(c, "api/getTimeSlotForService", req).WaitAsync(TimeSpan.FromSeconds(30)))["result"];
            // getTimeSlotForService gives the same slots under "start"; each call is bounded at 30
            // seconds.
            Assert.Equal(free, slots.Select(x => (string)x["start"]));
        }

        [Fact]
        public async Task UpcomingAppointmentsListFutureBookingsOr404()
        {
            using var api = new Api();
            var c = await api.Staff();
            var s = await Seed();
            var url = "api/GetUpcomingAppointments?customerId=" + s.Cus;
            // A customer with no bookings gets 404.
            Assert.Equal(NotFound, (await c.GetAsync(url)).StatusCode);
            // A booking three days in the past must not be listed.
            await Book(c, s, "10:00 AM", date: DateTime.UtcNow.Date.AddDays(-3));
            var future = await Book(c, s, "10:00 AM");
            // Read with a client that has no staff login, the list holds only the future booking.
            Assert.Equal(new[] { future }, Ids(await Api.Read(await api.CreateClient().GetAsync(url))));
        }

        [Fact]
        public async Task BookingNotifiesConnectedClients()
        {
            using var api = new Api();
            var c = await api.Staff();
            var s = await Seed();
            // ResponseHeadersRead returns once headers arrive, so the event stream can be read
            // while the booking is made.
            using var res = await api.CreateClient().GetAsync("api/Events/AppointmentNotification", HttpCompletionOption.ResponseHeadersRead);
            using var reader = new StreamReader(await res.Content.ReadAsStreamAsync());
            var id = await Book(c, s, "10:00 AM");

            var ct = new CancellationTokenSource(15000).Token;
            string line;
            // Skips lines until a "data: " line that mentions this customer, so events from other
            // bookings are passed over. The token gives up after 15 seconds.
            do line = await reader.ReadLineAsync(ct); while (!(line ?? "").StartsWith("data: ") || !line.Contains("Cust " + s.Cus));
            // Substring(6) strips the "data: " prefix before the JSON is parsed.
            var ev = JToken.Parse(line.Substring(6))["Data"];
            Assert.Equal(("New Appointment", "LTP", id), ((string)ev["message"], (string)ev["receient"], (int)ev["data"]["ScheduleId"]));
            // The notification is also stored, keyed by message and customer name.
            Assert.NotNull(Api.Db.GetCollection<BsonDocument>("Notification")
                .Find(new BsonDocument { { "message", "New Appointment" }, { "data.customerName", "Cust " + s.Cus } }).FirstOrDefault());
        }

        [Fact]
        public async Task SmsGoesOutOnBookingAndAsTomorrowsReminder()
        {
            var mobile = "98" + Rnd.Next(10000000, 99999999);
            // Booking for tomorrow puts it in range of the one-day reminder run below.
            var s = await Seed(mobile, DateTime.Today.AddDays(1));
            var text = $"Your {s.Name} appointment is on {s.Date:dd-MMM-yyyy} at 03:00 PM.";
            var id = 0;
            try
            {
                using (var api = new Api())
                {
                    var c = await api.Staff();
                    id = await Book(c, s, "03:00 PM");
                    // Booking sends the confirmation at once, stored with status "new" and the
                    // expected text.
                    Assert.Equal(text, Sms(mobile, "new"));
                    Assert.Equal(JTokenType.Integer, (await Api.Read(await c.GetAsync("api/getSmsCredit")))["result"]["credits_available"].Type);
                    var bad = "0" + Api.Unique();
                    // sendSms with no staff login is refused with 401. A staff call to an unknown
                    // number is stored with status "failed".
                    Assert.Equal(Unauthorized, (await api.CreateClient().GetAsync($"api/sendSms?mobiles={bad}&cname=x&message=hello&flag=test")).StatusCode);
                    await c.GetAsync($"api/sendSms?mobiles={bad}&cname=x&message=hello&flag=test");
                    Assert.Equal("hello", Sms(bad, "failed"));
                }
                using (var api = new Api()) // a fresh program: its settings are not cached yet
                {
                    // The reminder run needs no staff login; it answers "Message Sent" and stores
                    // the same text with status "reminder".
                    Assert.Equal("Message Sent", await api.CreateClient().GetStringAsync("api/OnedaySms"));
                    Assert.Equal(text, Sms(mobile, "reminder"));
                }
            }
            finally { await Api.Db.GetCollection<BsonDocument>("Schedule").DeleteOneAsync(new BsonDocument("_id", id)); } // no more reminders to it
        }

        [Fact]
        public async Task SendEmailPutsScheduleIntoGmailOutbox()
        {
            using var api = new Api();
            var marker = "schedule-" + Api.Unique();
            // mode carries the date that appears in the subject, and data is the HTML body; the
            // marker finds this test's mail among others.
            await Post(await api.Staff(), "api/SendEmail", new { mode = "01-Jan-2031", data = $"<table><tr><td>{marker}</td></tr></table>" });
            // The message is written as an .eml file under outbox/gmail, and Single fails if the
            // marker appears in none or in more than one.
            var mail = Directory.GetFiles("outbox/gmail", "*.eml").Select(File.ReadAllText).Single(x => x.Contains(marker));
            // The recipient expected is the first ClientList entry of the first EmailSetting
            // document.
            var to = Api.Db.GetCollection<BsonDocument>("EmailSetting").Find(new BsonDocument()).First()["Server"]["ClientList"][0].AsString;
            Assert.Contains("To: " + to, mail);
            Assert.Contains("Subject: Appointment Schedule On 01-Jan-2031", mail);
        }
    }
}
