/*
 * Integration tests of the master-data endpoints: diseases, medications, prescriptions, holidays,
 * rooms, services, employees, outlets and products. Each test starts the real API in memory
 * through Api, most of them logged in as staff. Names carry the run's Api.Unique() prefix and
 * lists are filtered by it, so rows left by other tests or runs do not upset counts. Save posts
 * {mode, data} to api/Save{master}, Call unwraps answers sent as JSON text, and Crud drives an
 * add-add-edit-delete cycle. One test inserts a booking straight into MongoDB and deletes it in
 * finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SPA_API.Tests
{
    public class MasterTests
    {
        /// <summary>
        /// Sends a GET when body is null and a POST of JSON otherwise; an empty response body comes
        /// back as null.
        /// </summary>
        private static async Task<JToken> Call(HttpClient c, string url, object body = null)
        {
            var res = body == null ? await c.GetAsync(url) : await c.PostAsync(url, Api.Json(body));
            var t = await Api.Read(res);
            // Some lists are answered as JSON text already serialized by the controller.
            return t?.Type == JTokenType.String && ((string)t).StartsWith("[") ? JToken.Parse((string)t) : t;
        }

        /// <summary>
        /// Fails the test, with the whole answer as its message, unless status is "ok". Adds pass
        /// id 0 or leave it out, and the server assigns the id.
        /// </summary>
        private static async Task Save(HttpClient c, string master, string mode, object data)
        {
            var r = await Call(c, "api/Save" + master, new { mode, data });
            Assert.True((string)r["status"] == "ok", r.ToString());
        }

        /// <summary>
        /// Field names match without regard to case; a field that is absent gives null.
        /// </summary>
        private static JToken V(JToken row, string name) => ((JObject)row).GetValue(name, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Keeps the rows whose field starts with the prefix; a null field is treated as empty
        /// text, so it is dropped for any non-empty prefix.
        /// </summary>
        private static JToken[] Mine(JToken list, string field, string prefix) =>
            list.Where(x => ((string)V(x, field) ?? "").StartsWith(prefix)).ToArray();

        /// <summary>
        /// Next(0, 30000) gives 0 to 29999 days, so the day falls between 1 January 2200 and about
        /// 82 years later, and two runs seldom share one.
        /// </summary>
        private static DateTime FarDay() => new DateTime(2200, 1, 1).AddDays(Random.Shared.Next(0, 30000));

        /// <summary>
        /// ResponseHeadersRead returns as soon as the headers arrive; without it the call would
        /// wait for the whole response, and this event stream never finishes.
        /// </summary>
        private static async Task<StreamReader> Listen(Api api)
        {
            var res = await api.CreateClient().GetAsync("api/Events/AppointmentNotification", HttpCompletionOption.ResponseHeadersRead);
            var sse = new StreamReader(await res.Content.ReadAsStreamAsync());
            await sse.ReadLineAsync(); // the first keep-alive: the client is registered
            return sse;
        }

        /// <summary>
        /// The match has no closing quote after the key, so "room" would also match a key such as
        /// "rooms". After 10 seconds the read is cancelled and throws; Assert.Fail is reached only
        /// when the stream ends first.
        /// </summary>
        private static async Task Heard(StreamReader sse, string key)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            string line;
            while ((line = await sse.ReadLineAsync(cts.Token)) != null)
                if (line.Contains("\"clear-cache\"") && line.Contains($"\"key\":\"{key}")) return;
            Assert.Fail("no clear-cache " + key);
        }

        /// <summary>Adds two, edits the first, deletes the second; returns the survivor after checking the list.</summary>
        private static async Task<JToken> Crud(HttpClient c, string master, string list, string idF, string nameF, string u, Func<int, string, object> data)
        {
            await Save(c, master, "add", data(0, u + " a"));
            await Save(c, master, "add", data(0, u + " b"));
            var rows = Mine(await Call(c, list), nameF, u);
            // Finds a row by its full name; Single fails if no row or more than one row has that
            // name.
            int Id(string n) => (int)V(rows.Single(x => (string)V(x, nameF) == u + n), idF);
            var (a, b) = (Id(" a"), Id(" b"));
            // Ids must be positive and rise in the order of adding, e.g. a = 7 and b = 8.
            Assert.True(a > 0 && b > a, $"ids {a} {b}");
            await Save(c, master, "edit", data(a, u + " a2"));
            await Save(c, master, "delete", data(b, u + " b"));
            // Exactly one prefixed row must remain, keeping a's id with the edited name, which
            // shows the edit changed the row in place rather than adding one.
            var left = Assert.Single(Mine(await Call(c, list), nameF, u));
            Assert.Equal(a, (int)V(left, idF));
            Assert.Equal(u + " a2", (string)V(left, nameF));
            return left;
        }

        /// <summary>
        /// Each master's data holds just its id and name fields, e.g. Disease with u = "1a2b3c4d"
        /// posts {"DISEASEID":0,"DESCRIPTION":"1a2b3c4d a"}.
        /// </summary>
        [Theory]
        [InlineData("Disease", "DISEASEID", "DESCRIPTION")]
        [InlineData("Medication", "MEDICATIONID", "DESCRIPTION")]
        [InlineData("Prescription", "id", "DESCA")]
        public async Task SimpleMasterAddEditDeleteListShowsTheSurvivor(string master, string idF, string nameF)
        {
            using var api = new Api();
            await Crud(await api.Staff(), master, $"api/Get{master}List", idF, nameF, Api.Unique(), (id, n) => new JObject { [idF] = id, [nameF] = n });
        }

        /// <summary>
        /// Four adds go out at once from one client and must end as four rows with distinct ids.
        /// Every master gets a branches entry, and the Service list is read by that BranchId.
        /// </summary>
        [Theory]
        [InlineData("Medication", "MEDICATIONID", "DESCRIPTION")]
        [InlineData("Prescription", "id", "DESCA")]
        [InlineData("Service", "SERVICEID", "DESCRIPTION")]
        public async Task AddsAtTheSameMomentGetIdsOfTheirOwn(string master, string idF, string nameF)
        {
            using var api = new Api();
            var c = await api.Staff();
            var u = Api.Unique();
            await Task.WhenAll(Enumerable.Range(0, 4).Select(i =>
                Save(c, master, "add", new JObject { [nameF] = u + i, ["branches"] = new JArray(new JObject { ["branchId"] = u }) })));
            var list = master == "Service" ? "api/GetServiceList?BranchId=" + u : $"api/Get{master}List";
            Assert.Equal(4, Mine(await Call(c, list), nameF, u).Select(x => (int)V(x, idF)).Distinct().Count());
        }

        [Fact]
        public async Task HolidayAddEditDeleteAndCheckHolidayOnlyInsideIt()
        {
            using var api = new Api();
            var c = await api.Staff();
            var u = Api.Unique();
            var day = FarDay();
            // An employee number from 100000 to 899999 with no employee record behind it; the
            // holiday only refers to it by number.
            var emp = Random.Shared.Next(100000, 900000);
            // Holiday a runs from day to day+1, 1 to 3 PM; holiday b sits at day+10 and is deleted
            // by Crud, so checks on that date show the delete took effect.
            await Crud(c, "Holiday", "api/GetHolidayList", "HOLIDAYID", "DESCRIPTION", u, (id, n) => new
            {
                HOLIDAYID = id, DESCRIPTION = n, BEGINDATE = n.EndsWith("b") ? day.AddDays(10) : day, ENDDATE = n.EndsWith("b") ? day.AddDays(10) : day.AddDays(1),
                StartTime = "01:00 PM", EndTime = "03:00 PM", EmployeeList = new[] { emp }
            });

            async Task<bool> On(int e, int d, string from, string to = "02:00 PM") =>
                (bool)(await Call(c, "api/checkHoliday", new { Employee = e, DATE = day.AddDays(d), StartTime = from, EndTime = to }))["result"];
            // Expected results in order: day+1 at 1:30 to 2 PM falls inside, true; day 0 at 12 to
            // 4 PM overlaps 1 to 3 PM, true; 9 to 10 AM is outside the hours, false; emp+1 is not
            // listed, false; day+2 is after ENDDATE, false; day+10 was deleted, false.
            Assert.Equal(new[] { true, true, false, false, false, false }, new[] { await On(emp, 1, "01:30 PM"), await On(emp, 0, "12:00 PM", "04:00 PM"),
                await On(emp, 0, "09:00 AM", "10:00 AM"), await On(emp + 1, 0, "01:30 PM"), await On(emp, 2, "01:30 PM"), await On(emp, 10, "01:30 PM") });
        }

        [Fact]
        public async Task RoomAddEditDeleteRefusesDuplicateNoGivesIdNamePairsAndClearsClientCache()
        {
            using var api = new Api();
            var c = await api.Staff();
            // Listens before any change so that the clear-cache event cannot be sent before this
            // client is registered.
            var sse = await Listen(api);
            var u = Api.Unique();
            var branch = new { branchId = u, branchName = "Outlet " + u };
            await Save(c, "Room", "add", new { ROOMNO = u + "1", DESCRIPTION = "Room a", branch });
            await Save(c, "Room", "add", new { ROOMNO = u + "2", DESCRIPTION = "Room b", branch });
            // Called through Call rather than Save because a refused duplicate does not answer
            // with status ok; the reason comes back in result.
            var dup = await Call(c, "api/SaveRoom", new { mode = "add", data = new { ROOMNO = u + "2", DESCRIPTION = "Room c", branch } });
            Assert.Equal("Duplicate Room No.", (string)dup["result"]);
            await Save(c, "Room", "edit", new { ROOMNO = u + "1", DESCRIPTION = "Room a2", branch });
            // Rooms are keyed by the ROOMNO text that the caller gives, so a delete needs only
            // that field.
            await Save(c, "Room", "delete", new { ROOMNO = u + "2" });
            await Heard(sse, "room");

            var left = Assert.Single(await Call(c, "api/GetRoomList?BranchId=" + u));
            Assert.Equal((u + "1", "Room a2"), ((string)V(left, "ROOMNO"), (string)V(left, "DESCRIPTION")));
            // GetRooms gives bare id and name pairs, with ROOMNO as the id.
            Assert.Equal(new JArray(new JObject { ["id"] = u + "1", ["name"] = "Room a2" }).ToString(), (await Call(c, "api/GetRooms?BranchId=" + u)).ToString());
        }

        [Fact]
        public async Task ServiceAddEditDelete()
        {
            using var api = new Api();
            var c = await api.Staff();
            var u = Api.Unique();
            // RATE is the length of the name, so after the edit it is the length of u + " a2": 11
            // for the 8-character u.
            var left = await Crud(c, "Service", "api/GetServiceList?BranchId=" + u, "SERVICEID", "DESCRIPTION", u, (id, n) => new
            { SERVICEID = id, DESCRIPTION = n, MappingCode = "SV001", TIMEDURATION_MIN = 30, RATE = n.Length, branches = new[] { new { branchId = u } } });
            Assert.Equal(u.Length + 3, (int)V(left, "RATE"));
        }

        [Fact]
        public async Task EmployeeAddEditDeleteGivesIdNamePairs()
        {
            using var api = new Api();
            var c = await api.Staff();
            var u = Api.Unique();
            // MOBILE is the last two characters of the name, so the edited row must show "a2".
            var left = await Crud(c, "Employee", "api/getEmployeeList?BranchId=" + u, "EMPLOYEEID", "NAME", u, (id, n) => new
            { EMPLOYEEID = id, NAME = n, MOBILE = n.Substring(n.Length - 2), branch = new { branchId = u } });
            Assert.Equal("a2", (string)V(left, "MOBILE"));
            Assert.Equal(new JArray(new JObject { ["id"] = V(left, "EMPLOYEEID"), ["name"] = u + " a2" }).ToString(), (await Call(c, "api/getEmployees?BranchId=" + u)).ToString());
        }

        [Fact]
        public async Task RosterMarksOffDayAndTheAfternoonLeaveOfEachEmployee()
        {
            using var api = new Api();
            var c = await api.Staff();
            var u = Api.Unique();
            var day = FarDay();
            // Employee a is off on the weekday of day; day+1 falls on another weekday, so there
            // only the leave applies.
            await Save(c, "Employee", "add", new { NAME = u + " a", branch = new { branchId = u }, OFFDAY = new[] { day.DayOfWeek.ToString().ToUpper() } });
            await Save(c, "Employee", "add", new { NAME = u + " b", branch = new { branchId = u } });
            var ids = (await Call(c, "api/getEmployees?BranchId=" + u)).Select(x => (int)V(x, "id")).ToArray();
            // Each employee gets a separate leave on day+1 from 2 to 5 PM, described with that
            // employee's id.
            foreach (var id in ids)
                await Save(c, "Holiday", "add", new { DESCRIPTION = $"leave {id}", BEGINDATE = day.AddDays(1), ENDDATE = day.AddDays(1), StartTime = "02:00 PM", EndTime = "05:00 PM", EmployeeList = new[] { id } });

            async Task<string> Roster(int d) => string.Join(", ", (await Call(c, $"api/getEmployeeRoster?branchId={u}&date={day.AddDays(d):yyyy-MM-dd}"))
                .Select(r => $"{r["isAvailable"]} {r["remarks"]}"));
            // Row text is "isAvailable remarks", read in the order that the roster returns. Day 0:
            // a is off and b is free; day+1: both are marked unavailable because of their
            // afternoon leave; day+2: both are free.
            Assert.Equal("False Off Day, True ", await Roster(0));
            Assert.Equal($"False leave {ids[0]}, False leave {ids[1]}", await Roster(1));
            Assert.Equal("True , True ", await Roster(2));
            // The second employee's leave is seen although another holiday of that date was stored first.
            Assert.True((bool)(await Call(c, "api/checkHoliday", new { Employee = ids[1], DATE = day.AddDays(1), StartTime = "02:30 PM", EndTime = "03:00 PM" }))["result"]);
        }

        [Fact]
        public async Task AvailableRoomsAndEmployeesLeaveOutTheBookedOnesOnlyAtThatTimeThatDay()
        {
            using var api = new Api();
            var c = await api.Staff();
            var u = Api.Unique();
            var branch = new { branchId = u };
            var day = FarDay();
            foreach (var n in new[] { "1", "2" })
            {
                await Save(c, "Room", "add", new { ROOMNO = u + n, DESCRIPTION = "Room " + n, branch });
                await Save(c, "Employee", "add", new { NAME = u + n, branch });
            }
            var emps = (await Call(c, "api/getEmployees?BranchId=" + u)).Select(x => (int)x["id"]).ToArray();
            // A 60-minute service that allows both rooms and both employees, so the only thing
            // that can make one of them unavailable is the booking below.
            await Save(c, "Service", "add", new
            {
                DESCRIPTION = u, TIMEDURATION_MIN = 60, branches = new[] { branch },
                rooms = new[] { new { id = u + "1" }, new { id = u + "2" } }, employees = emps.Select(e => new { id = e })
            });
            var service = (int)V((await Call(c, "api/GetServiceList?BranchId=" + u)).Single(), "SERVICEID");
            var schedules = Api.Db.GetCollection<BsonDocument>("Schedule");
            // The negative _id keeps this document apart from ids the server assigns, which the
            // Crud checks show to be positive. It books employee 1 and room 1 from 10 to 11 AM on
            // day.
            var booking = new BsonDocument
            {
                { "_id", -Random.Shared.Next(1, int.MaxValue) }, { "GUID", u }, { "DATE", day }, { "CUSTOMER", new BsonDocument { { "_id", u }, { "NAME", u } } }, { "branch", new BsonDocument("_id", u) },
                { "multipleServiceList", new BsonArray { new BsonDocument {
                    { "SERVICE", new BsonDocument("_id", service) }, { "EMPLOYEE", new BsonDocument("_id", emps[0]) },
                    { "ROOM", new BsonDocument("_id", u + "1") }, { "STARTTIME", "10:00 AM" }, { "ENDTIME", "11:00 AM" }, { "DATE", day } } } }
            };
            await schedules.InsertOneAsync(booking);
            try
            {
                // Lists the names of the free rooms or employees without the prefix, sorted and
                // joined by commas.
                async Task<string> Free(string what, DateTime d, string time) =>
                    string.Join(",", (await Call(c, "api/getAvailable" + what, new { branchId = u, serviceId = service, appDate = d, appTime = time }))
                        .Select(x => ((string)V(x, "ROOMNO") ?? (string)V(x, "NAME")).Replace(u, "")).OrderBy(x => x));
                // The assertions fit a slot as long as the service: 10:30 AM means 10:30 to 11:30,
                // which overlaps the booking and leaves only room 2, while 2 PM and the next day
                // are clear.
                Assert.Equal("2", await Free("Rooms", day, "10:30 AM"));
                Assert.Equal("1,2", await Free("Rooms", day.AddDays(1), "10:30 AM"));
                Assert.Equal("1,2", await Free("Rooms", day, "02:00 PM"));
                Assert.Equal("2", await Free("Employee", day, "09:30 AM"));
                // A booking that ends as the slot starts, or starts as it ends, leaves the slot free.
                Assert.Equal("1,2", await Free("Rooms", day, "11:00 AM"));
                Assert.Equal("1,2", await Free("Employee", day, "09:00 AM"));
                Assert.Equal("1,2", await Free("Employee", day.AddDays(-1), "09:30 AM"));
            }
            finally
            {
                // Removes the inserted booking even when an assertion has failed, so it cannot
                // block the same day in later tests.
                await schedules.DeleteOneAsync(new BsonDocument("_id", booking["_id"]));
            }
        }

        [Fact]
        public async Task OutletsComeFromThePosAndAreStoredInBranch()
        {
            using var api = new Api();
            // An anonymous client: the outlet list is read without logging in.
            var outlets = await Call(api.CreateClient(), "api/GetOutlet");
            foreach (var (id, db) in new[] { ("KTM", "SPA_MAIN"), ("LTP", "SPA_MAIN"), ("PKR", "SPA_LAKE") })
                Assert.Equal(db, (string)outlets.Single(x => (string)x["branchId"] == id)["dbId"]);
            // GetOutlet also stores each outlet in the Branch collection, keyed by its branchId.
            var stored = Api.Db.GetCollection<BsonDocument>("Branch").Find(new BsonDocument("_id", "PKR")).Single();
            Assert.Equal("Skin Clinic Pokhara", stored["branchName"].AsString);
        }

        [Fact]
        public async Task ProductsLeaveOutPosItemsThatAServiceMaps()
        {
            using var api = new Api();
            var c = await api.Staff();
            var u = Api.Unique();
            await Save(c, "Service", "add", new { DESCRIPTION = u, MappingCode = "SV005", branches = new[] { new { branchId = u } } });
            var id = (int)V((await Call(c, "api/GetServiceList?BranchId=" + u)).Single(), "SERVICEID");
            // Ids of the POS items offered as products; the assertions below show they come from
            // SV001 to SV005.
            var products = (await Call(c, "api/GetProduct")).Select(x => (string)V(x, "Id")).ToArray();
            // Every stored MappingCode counts, including those of services left by other tests, so
            // the expected list is worked out from the collection.
            var mapped = Api.Db.GetCollection<BsonDocument>("Service").Find(new BsonDocument()).ToList()
                .Select(x => x.GetValue("MappingCode", BsonNull.Value)).Where(x => x.IsString).Select(x => x.AsString).ToHashSet();
            Assert.DoesNotContain("SV005", products);
            Assert.Equal(new[] { "SV001", "SV002", "SV003", "SV004" }.Where(x => !mapped.Contains(x)), products.OrderBy(x => x));
            // Deletes the service so that SV005 appears in later product lists again.
            await Save(c, "Service", "delete", new { SERVICEID = id });
        }
    }
}
