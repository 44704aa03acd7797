/*
 * Walks through the front desk path. Appointments are booked for today, and
 * GetAppointmentForCheckIn lists the services that are due. SaveCheckIn records a check-in and
 * marks the schedule, GetDataForCheckOut prices it, and SaveCheckOut stores a proforma and closes
 * the check-in. Book saves through SaveSchedule for times from 09:00 to 17:30 and otherwise writes
 * the schedule straight to MongoDB, so appointments can be set at any hour. DueStart picks a start
 * that has already passed, since only appointments whose time has come are listed. Schedule STATUS
 * goes to 1 at check-in and to 3 at check-out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;
using Xunit;

namespace SPA_API.Tests
{
    /// <summary>Front desk: due appointments, check-in, open check-ins, check-out bill and proforma.</summary>
    public class FrontDeskTests
    {
        private const string Asha = "9841000001";   // loyalty member of scheme GOLD (15%) with gift card GC-1001 (5000)

        private static async Task<(HttpStatusCode code, JToken body)> Post(HttpClient c, string url, object body)
        {
            // Returns the status and body untouched, so callers can check refusals.
            var res = await c.PostAsync(url, Api.Json(body));
            return (res.StatusCode, await Api.Read(res));
        }

        /// <summary>
        /// First throws when no document has the id.
        /// </summary>
        private static BsonDocument Doc(string coll, int id) =>
            Api.Db.GetCollection<BsonDocument>(coll).Find(new BsonDocument("_id", id)).First();

        /// <summary>A booking of the given services (id, add-on) starting at start on day. Inside the clinic
        /// hours it goes through SaveSchedule; a time SaveSchedule refuses is stored as the code stores it.</summary>
        private static async Task<int> Book(HttpClient c, string cusId, string branch, DateTime day, string start, params (int id, bool addOn)[] lines)
        {
            // Every line lasts 30 minutes and gets a fresh employee and room; the customer mobile
            // is random.
            var s = new ScheduleInterface
            {
                GUID = "desk-" + Api.Unique(), DATE = day,
                CUSTOMER = new Customer { CUSID = cusId, NAME = "Desk " + cusId, MOBILE = "98" + Random.Shared.Next(10000000, 99999999) },
                branch = new OutletDto { branchId = branch },
                multipleServiceList = lines.Select(l => new ScheduleDetails
                {
                    SERVICE = new Service { SERVICEID = l.id, DESCRIPTION = "Svc " + l.id, TIMEDURATION_MIN = 30 },
                    EMPLOYEE = new Employee { EMPLOYEEID = Random.Shared.Next(100000, 999999), NAME = "Emp" },
                    ROOM = new Room { ROOMNO = "R" + Api.Unique(), DESCRIPTION = "Room" },
                    STARTTIME = start, ENDTIME = DateTime.Parse(start).AddMinutes(30).ToString("hh:mm tt"), isAddOn = l.addOn,
                }).ToList(),
            };
            var at = DateTime.Parse(start).TimeOfDay;
            // Starts from 09:00 to 17:30, both ends included, are saved through the API, and the
            // schedule id comes from its result.
            if (at >= new TimeSpan(9, 0, 0) && at <= new TimeSpan(17, 30, 0))
            {
                var (code, body) = await Post(c, "api/SaveSchedule", new { mode = "add", data = s });
                Assert.True(code == HttpStatusCode.OK, body.ToString());
                return (int)body["result"];
            }
            // Other times are inserted directly with a random id from 1000000 to 1999999.
            s.ScheduleId = Random.Shared.Next(1000000, 2000000);
            await Api.Db.GetCollection<ScheduleInterface>("Schedule").InsertOneAsync(s);
            return s.ScheduleId;
        }

        /// <summary>A start already passed today: 09:00 once that slot is over, else midnight.</summary>
        private static string DueStart() => DateTime.Now.TimeOfDay >= new TimeSpan(9, 31, 0) ? "09:00 AM" : "12:00 AM";

        /// <summary>
        /// Body of a check-in: id 0 adds a new one, and an existing id edits or deletes it.
        /// </summary>
        private static object CheckIn(int id, string cusId, string branch, JToken services) => new
        {
            checkInId = id, date = DateTime.Today, CUSTOMER = new { CUSID = cusId, NAME = "Desk " + cusId },
            branch = new { branchId = branch }, Services = services,
        };

        [Fact]
        public async Task CheckInListsDueServicesThenEditsAndDeletes()
        {
            using var api = new Api();
            var c = await api.Staff();
            var cus = "C" + Api.Unique();
            // Three consecutive service ids; the third is booked as an add-on.
            int s1 = Random.Shared.Next(100000, 999999), s2 = s1 + 1, addOn = s1 + 2;
            var today = await Book(c, cus, "LTP", DateTime.Today, DueStart(), (s1, false), (s2, false), (addOn, true));
            await Book(c, cus, "LTP", DateTime.Today.AddDays(1), "09:00 AM", (s1, false));
            // Neither tomorrow's booking nor the one late tonight may be listed as due.
            await Book(c, cus, "LTP", DateTime.Today, "11:59 PM", (s1, false));   // not yet due

            // Due for check-in: only the two main services of today's due appointment
            var (code, due) = await Post(c, "api/GetAppointmentForCheckIn", new { CUSID = cus });
            Assert.Equal("ok", (string)due["status"]);
            // The add-on is left out, so only s1 and s2 are due, all from today's due appointment.
            Assert.Equal(new[] { s1, s2 }, due["result"].Select(x => (int)x["service"]["id"]).OrderBy(x => x));
            Assert.All(due["result"], x => Assert.Equal(today, (int)x["scheduleId"]));

            // Check-in: the appointment is marked checked in
            (code, var saved) = await Post(c, "api/SaveCheckIn", new { mode = "add", data = CheckIn(0, cus, "LTP", due["result"]) });
            Assert.Equal(HttpStatusCode.OK, code);
            int id = (int)saved["result"]["checkInId"];
            Assert.True(id > 0);
            var sched = Doc("Schedule", today);
            // STATUS 1 marks the schedule as checked in, and it stores the check-in id.
            Assert.Equal(1, sched["STATUS"].AsInt32);
            Assert.Equal(id, sched["checkInId"].AsInt32);

            // For a checked-in customer: the open check-in to edit; a second check-in is refused
            (_, var edit) = await Post(c, "api/GetAppointmentForCheckIn", new { CUSID = cus });
            // For a customer already checked in, the status is "edit", and refNo is the open
            // check-in id.
            Assert.Equal("edit", (string)edit["status"]);
            Assert.Equal(id.ToString(), (string)edit["refNo"]);
            (code, var again) = await Post(c, "api/SaveCheckIn", new { mode = "add", data = CheckIn(0, cus, "LTP", due["result"]) });
            Assert.Equal(HttpStatusCode.BadRequest, code);
            Assert.Equal("Customer has already Checked - In.", (string)again["result"]);

            // Open check-ins of that branch only
            async Task<bool> Open(string branch) =>
                JArray.Parse(await c.GetStringAsync("api/GetCheckIns?BranchId=" + branch)).Any(x => (int)x["checkInId"] == id);
            Assert.True(await Open("LTP"));
            Assert.False(await Open("KTM"));

            // Editing changes the services, delete removes the check-in
            var one = new JArray(due["result"].First(x => (int)x["service"]["id"] == s2));
            (code, _) = await Post(c, "api/SaveCheckIn", new { mode = "edit", data = CheckIn(id, cus, "LTP", one) });
            Assert.Equal(HttpStatusCode.OK, code);
            // The edit replaces the stored services with the single one sent.
            Assert.Equal(new[] { s2 }, Doc("CheckIn", id)["Services"].AsBsonArray.Select(x => x["service"]["_id"].AsInt32));
            (code, _) = await Post(c, "api/SaveCheckIn", new { mode = "delete", data = CheckIn(id, cus, "LTP", one) });
            Assert.Equal(HttpStatusCode.OK, code);
            Assert.False(await Open("LTP"));
            (_, due) = await Post(c, "api/GetAppointmentForCheckIn", new { CUSID = cus });
            // After the delete, the appointment is due for check-in again.
            Assert.Equal("ok", (string)due["status"]);

            // Walk-ins checked in at the same moment get ids of their own.
            var walkIns = await Task.WhenAll(Enumerable.Range(0, 4).Select(i =>
                Post(c, "api/SaveCheckIn", new { mode = "add", data = CheckIn(0, cus + "w" + i, "LTP", new JArray()) })));
            Assert.All(walkIns, w => Assert.Equal(HttpStatusCode.OK, w.code));
            Assert.Equal(4, walkIns.Select(w => (int)w.body["result"]["checkInId"]).Distinct().Count());
        }

        [Fact]
        public async Task CheckOutPricesFromSchemeAndFilesOneProforma()
        {
            using var api = new Api(new() { ["LoyaltySettings:LoyaltyEnable"] = "true" });
            var c = await api.Staff();
            // This member's desk bookings from earlier runs are removed first and again at the
            // end.
            var mine = Builders<BsonDocument>.Filter.Eq("CUSTOMER._id", Asha) & Builders<BsonDocument>.Filter.Regex("GUID", "^desk-");
            await Api.Db.GetCollection<BsonDocument>("Schedule").DeleteManyAsync(mine);
            // Closes any open check-in of the member, so the add below is not refused.
            await Api.Db.GetCollection<BsonDocument>("CheckIn").UpdateManyAsync(
                Builders<BsonDocument>.Filter.Eq("CUSTOMER._id", Asha), Builders<BsonDocument>.Update.Set("isCheckedOut", true));
            try
            {
                await c.GetStringAsync("api/GetOutlet");   // syncs the Branch collection (PKR belongs to POS client SPA_LAKE)
                var name = "Facial " + Api.Unique();
                // Id 0 asks for a new service on branch PKR, mapped to POS item SV001.
                var (code, _) = await Post(c, "api/SaveService", new { mode = "add", data = new { SERVICEID = 0, DESCRIPTION = name, MappingCode = "SV001", TIMEDURATION_MIN = 30, branches = new[] { new { branchId = "PKR" } } } });
                Assert.Equal(HttpStatusCode.OK, code);
                // The service list uses lower-case property names.
                var svc = JArray.Parse(await c.GetStringAsync("api/GetServiceList")).First(x => (string)x["description"] == name);
                int sid = (int)svc["serviceid"];
                var sched = await Book(c, Asha, "PKR", DateTime.Today, DueStart(), (sid, false));
                (_, var due) = await Post(c, "api/GetAppointmentForCheckIn", new { CUSID = Asha });
                (code, var saved) = await Post(c, "api/SaveCheckIn", new { mode = "add", data = CheckIn(0, Asha, "PKR", due["result"]) });
                Assert.True(code == HttpStatusCode.OK, saved.ToString());
                int id = (int)saved["result"]["checkInId"];

                // Check-out bill: PKR rate 2200, GOLD 15% off, VAT 13% on the rest
                (code, var bill) = await Post(c, "api/GetDataForCheckOut", new { data = new { checkInId = id } });
                Assert.True(code == HttpStatusCode.OK, bill.ToString());
                var line = bill["result"]["services"].Single();
                Assert.Equal(("SV001", 2200m, 330m, 243.1m, 2113.1m),
                    ((string)line["mcode"], (decimal)line["rate"], (decimal)line["discount"], (decimal)line["vat"], (decimal)line["netAmount"]));

                // Check-out: the proforma of the PKR client is stored, the check-in closed, the appointment done
                (code, var outRes) = await Post(c, "api/SaveCheckOut", new { mode = "add", data = bill["result"] });
                Assert.True(code == HttpStatusCode.OK, outRes.ToString());
                var proforma = (string)outRes["result"]["proformaNo"];
                Assert.False(string.IsNullOrEmpty(proforma));
                Assert.Equal(proforma, Doc("CheckOut", (int)outRes["result"]["checkOutId"])["proformaNo"].AsString);
                Assert.True(Doc("CheckIn", id)["isCheckedOut"].AsBoolean);
                // STATUS 3 marks the appointment as done.
                Assert.Equal(3, Doc("Schedule", sched)["STATUS"].AsInt32);
                (code, var twice) = await Post(c, "api/SaveCheckOut", new { mode = "add", data = bill["result"] });
                // A second check-out of the same bill is refused, because the check-in is already
                // closed.
                Assert.Equal(HttpStatusCode.BadRequest, code);
                Assert.Equal("Customer has not Checked - In yet.", (string)twice["result"]);
            }
            finally
            {
                // Removes this test's desk bookings even when an assertion fails.
                await Api.Db.GetCollection<BsonDocument>("Schedule").DeleteManyAsync(mine);
            }
        }
    }
}
