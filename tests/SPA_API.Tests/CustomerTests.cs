/*
 * Exercises SaveCustomer and the customer read endpoints in three setups. By default, customers
 * are stored in MongoDB and mirrored into the POS tables CustomerProfile and MEMBERSHIP. With
 * IntegratePos set false in the dbpath document, ids become plain five-digit numbers. With loyalty
 * enabled, customers live in the loyalty store and are keyed by mobile. Save returns the status
 * and body without asserting, so refusals can be checked, while Add asserts success and returns
 * the new id. Row reads POS rows directly to check the mirror, and tests that change shared state
 * restore it in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Dapper;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SPA_API.Tests
{
    /// <summary>Customers on the MongoDB store (with and without POS SQL) and on the loyalty store.</summary>
    public class CustomerTests
    {
        /// <summary>
        /// POS database that Row reads to check the mirrored customer rows.
        /// </summary>
        private const string Pos = "Data Source=localhost,1433;Initial Catalog=POS;User Id=sa;Password=x";
        /// <summary>
        /// Refusal text for a mobile that another customer already holds, on add and on edit alike.
        /// </summary>
        private const string Taken = "Mobile number already exists. Mobile number must be unique";

        /// <summary>
        /// A random ten-digit mobile: 98 followed by eight digits, for example 98 + 12345678.
        /// </summary>
        private static string Mobile() => "98" + Random.Shared.Next(10000000, 99999999);

        /// <summary>
        /// Returns the status and body untouched, so callers can assert refusals themselves.
        /// </summary>
        private static async Task<(HttpStatusCode code, JToken body)> Save(HttpClient c, string mode, object data)
        {
            var res = await c.PostAsync("api/SaveCustomer", Api.Json(new { mode, data }));
            return (res.StatusCode, await Api.Read(res));
        }

        private static async Task<string> Add(HttpClient c, string name, string mobile)
        {
            var (code, body) = await Save(c, "add", new { NAME = name, MOBILE = mobile, ADDRESS = "Baneshwor" });
            Assert.True(code == HttpStatusCode.OK, body.ToString());
            // The new id is read from result.cusid.
            return (string)body["result"]["cusid"];
        }

        private static async Task<JToken> Get(HttpClient c, string url) => await Api.Read(await c.GetAsync(url));

        private static dynamic Row(string sql, string id)
        {
            using var conn = new SqlConnection(Pos);
            // Returns the first row as a dynamic object, or null when there is none. The parameter
            // is always called id, whatever column it filters.
            return conn.QueryFirstOrDefault(sql, new { id });
        }

        [Fact]
        public async Task AddGivesDivisionIdsWithPosRowsAndRefusesASecondMobile()
        {
            using var api = new Api();
            var c = await api.Staff();
            string m1 = Mobile(), m2 = Mobile(), tag = Api.Unique();
            var id1 = await Add(c, "Asha " + tag, m1);
            var id2 = await Add(c, "Binu " + tag, m2);

            // With POS integration on, ids are MMX followed by six digits.
            Assert.Matches("^MMX[0-9]{6}$", id1);
            Assert.Matches("^MMX[0-9]{6}$", id2);
            Assert.NotEqual(id1, id2);
            foreach (var (id, name, mob) in new[] { (id1, "Asha " + tag, m1), (id2, "Binu " + tag, m2) })
            {
                var profile = Row("SELECT CUSTNAME, MOBILENO, MEMBERNO FROM CustomerProfile WHERE CUSTID = @id", id);
                Assert.Equal(name, (string)profile.CUSTNAME);
                // MEMBERNO holds the mobile number.
                Assert.Equal(mob, (string)profile.MEMBERNO);
                // MEMBERSHIP is keyed by mobile, not by customer id, so the mobile is passed here.
                var member = Row("SELECT FNAME, MOBILE FROM MEMBERSHIP WHERE MEMID = @id", mob);
                Assert.Equal(name, (string)member.FNAME);
            }

            var (code, body) = await Save(c, "add", new { NAME = "Copy " + tag, MOBILE = m1 });
            // Adding with a mobile already in use gives 400 and the Taken message.
            Assert.Equal(HttpStatusCode.BadRequest, code);
            Assert.Equal(Taken, (string)body["result"]);
        }

        [Fact]
        public async Task EditChangesTheNameInMongoAndCustomerProfile()
        {
            using var api = new Api();
            var c = await api.Staff();
            string mob = Mobile(), tag = Api.Unique();
            var id = await Add(c, "Old " + tag, mob);

            // Edit finds the customer by CUSID; the new name must reach MongoDB, CustomerProfile
            // and MEMBERSHIP.
            var (code, body) = await Save(c, "edit", new { CUSID = id, NAME = "New " + tag, MOBILE = mob, ADDRESS = "Lakeside" });
            Assert.True(code == HttpStatusCode.OK, body.ToString());

            var got = await Get(c, "api/GetCustomer?id=" + id);
            Assert.Equal("New " + tag, (string)got["NAME"]);
            Assert.Equal("Lakeside", (string)got["ADDRESS"]);
            Assert.Equal("New " + tag, (string)Row("SELECT CUSTNAME FROM CustomerProfile WHERE CUSTID = @id", id).CUSTNAME);
            Assert.Equal("New " + tag, (string)Row("SELECT FNAME FROM MEMBERSHIP WHERE MEMID = @id", mob).FNAME);

            // Another customer's mobile is refused on edit as on add.
            var other = Mobile();
            await Add(c, "Other " + tag, other);
            (code, body) = await Save(c, "edit", new { CUSID = id, NAME = "New " + tag, MOBILE = other });
            Assert.Equal(Taken, (string)body["result"]);
        }

        [Fact]
        public async Task DeleteRemovesACustomerWithoutBookingAndRefusesABookedOne()
        {
            using var api = new Api();
            var c = await api.Staff();
            string mob = Mobile(), tag = Api.Unique();
            var free = await Add(c, "Free " + tag, mob);
            var booked = await Add(c, "Booked " + tag, Mobile());
            var schedules = Api.Db.GetCollection<BsonDocument>("Schedule");
            // A negative random id for the stub schedule, which the finally block deletes.
            var scheduleId = -Random.Shared.Next(1, int.MaxValue);
            // The stub holds only CUSTOMER._id, which is enough for the delete check to find a
            // booking.
            await schedules.InsertOneAsync(new BsonDocument { { "_id", scheduleId }, { "CUSTOMER", new BsonDocument("_id", booked) } });
            try
            {
                var (code, body) = await Save(c, "delete", new { CUSID = free });
                Assert.True(code == HttpStatusCode.OK, body.ToString());
                // GetCustomer for a deleted id returns a JSON null.
                Assert.Equal(JTokenType.Null, (await Get(c, "api/GetCustomer?id=" + free)).Type);
                Assert.Null(Row("SELECT CUSTID FROM CustomerProfile WHERE CUSTID = @id", free));
                // Delete also removes the MEMBERSHIP row, found by mobile.
                Assert.Null(Row("SELECT MEMID FROM MEMBERSHIP WHERE MEMID = @id", mob));
                // The freed mobile can be registered again.
                Assert.Matches("^MMX[0-9]{6}$", await Add(c, "Again " + tag, mob));

                (code, body) = await Save(c, "delete", new { CUSID = booked });
                // A customer with a booking is refused with 400 and is left unchanged.
                Assert.Equal(HttpStatusCode.BadRequest, code);
                Assert.Equal("An appintment has already been booked for this customer and cannot be deleted.", (string)body["result"]);
                Assert.Equal("Booked " + tag, (string)(await Get(c, "api/GetCustomer?id=" + booked))["NAME"]);
            }
            finally
            {
                // Removes the stub schedule even when an assertion fails.
                await schedules.DeleteOneAsync(new BsonDocument("_id", scheduleId));
            }
        }

        [Fact]
        public async Task GetAndListsShowTheCustomers()
        {
            using var api = new Api();
            var c = await api.Staff();
            string tag = Api.Unique(), mob = Mobile();
            var a = await Add(c, "Anu " + tag, mob);
            var b = await Add(c, "Bina " + tag, Mobile());

            Assert.Equal(mob, (string)(await Get(c, "api/GetCustomer?id=" + a))["MOBILE"]);
            var all = await Get(c, "api/GetCustomerList");
            Assert.Contains(all, x => (string)x["CUSID"] == a && (string)x["NAME"] == "Anu " + tag);
            var min = (await Get(c, "api/GetCustomerListMin")).Single(x => (string)x["CUSID"] == b);
            // The short list returns exactly these four properties, in this order.
            Assert.Equal(new[] { "CUSID", "NAME", "MOBILE", "BARCODE" }, ((JObject)min).Properties().Select(p => p.Name));

            // Both customers of this tag match the upper-case name search, so total is 2. Page 2,
            // with one result per page, holds the second one, b.
            var paged = await Get(c, $"api/GetCustomerListPaged?currentPage=2&maxResultCount=1&NAME_Like={tag.ToUpper()}");
            Assert.Equal(2, (int)paged["total"]);
            Assert.Equal(b, (string)paged["result"].Single()["CUSID"]);
            paged = await Get(c, $"api/GetCustomerListPaged?currentPage=1&maxResultCount=10&MOBILE_Like={mob}");
            Assert.Equal(a, (string)paged["result"].Single()["CUSID"]);
            // A search with no match gives an empty result and a total of 0.
            paged = await Get(c, $"api/GetCustomerListPaged?currentPage=1&maxResultCount=10&NAME_Like=none{tag}");
            Assert.Empty(paged["result"]);
            Assert.Equal(0, (int)paged["total"]);

            // The highest id is the number of the highest Division id.
            Assert.Equal(int.Parse(b.Substring(3)), (int)(await Get(c, "api/getMaxCustomerid"))["result"]);
        }

        [Fact]
        public async Task WithoutPosIdsAreTheNextNumberAndMaxIdIsTheHighest()
        {
            var dbpath = Api.Db.GetCollection<BsonDocument>("dbpath");
            var added = new List<string>();
            // Turns POS integration off in the shared dbpath document before the Api is created;
            // the finally block turns it back on.
            await dbpath.UpdateOneAsync(new BsonDocument(), new BsonDocument("$set", new BsonDocument("IntegratePos", false)));
            try
            {
                using var api = new Api();
                var c = await api.Staff();
                string tag = Api.Unique(), mob = Mobile();
                added.Add(await Add(c, "Nopos " + tag, mob));
                added.Add(await Add(c, "Nopos2 " + tag, null));   // a customer may have no mobile

                // Ids are five-digit numbers, each one more than the one before, for example 00041
                // and then 00042.
                Assert.Matches("^[0-9]{5}$", added[0]);
                Assert.Equal((int.Parse(added[0]) + 1).ToString("00000"), added[1]);
                // No CustomerProfile row is written while POS integration is off.
                Assert.Null(Row("SELECT CUSTID FROM CustomerProfile WHERE MOBILENO = @id", mob));
                var max = await Get(c, "api/getMaxCustomerid");
                Assert.Equal(int.Parse(added[1]), (int)max["result"]);
            }
            finally
            {
                await dbpath.UpdateOneAsync(new BsonDocument(), new BsonDocument("$set", new BsonDocument("IntegratePos", true)));
                // Deletes the customers this test created, whether it passed or not.
                await Api.Db.GetCollection<BsonDocument>("Customer").DeleteManyAsync(new BsonDocument("_id", new BsonDocument("$in", new BsonArray(added))));
            }
        }

        [Fact]
        public async Task LoyaltyStoreAddAndEditComeBackThroughGetAndLists()
        {
            // A configuration override turns the loyalty store on for this Api only.
            using var api = new Api(new() { ["LoyaltySettings:LoyaltyEnable"] = "true" });
            var c = await api.Staff();
            string tag = Api.Unique(), mob = Mobile();
            var (code, body) = await Save(c, "add", new { NAME = "Loy " + tag, MOBILE = mob, ADDRESS = "Thamel", OCCUPATION = "Nurse" });
            Assert.True(code == HttpStatusCode.OK, body.ToString());
            // In the loyalty store the mobile itself is the customer id.
            Assert.Equal(mob, (string)body["result"]["cusid"]);

            var got = await Get(c, "api/GetCustomer?id=" + mob);
            Assert.Equal("Loy " + tag, (string)got["NAME"]);
            Assert.Equal("Thamel", (string)got["ADDRESS"]);
            Assert.Equal("Nurse", (string)got["OCCUPATION"]);
            // Not stored in MongoDB.
            Assert.Equal(0, await Api.Db.GetCollection<BsonDocument>("Customer").CountDocumentsAsync(new BsonDocument("MOBILE", mob)));

            (code, body) = await Save(c, "edit", new { CUSID = mob, NAME = "Loyal " + tag, MOBILE = mob, ADDRESS = "Patan", OCCUPATION = "Nurse" });
            Assert.True(code == HttpStatusCode.OK, body.ToString());
            Assert.Equal("Loyal " + tag, (string)(await Get(c, "api/GetCustomer?id=" + mob))["NAME"]);
            // Another member's mobile is refused, and that member stays as it was.
            (code, _) = await Save(c, "edit", new { CUSID = mob, NAME = "Loyal " + tag, MOBILE = "9841000002", IMOBILE = mob });
            Assert.Equal(HttpStatusCode.BadRequest, code);
            // The member who holds that mobile keeps its name.
            Assert.Equal("Bikash Thapa", (string)(await Get(c, "api/GetCustomer?id=9841000002"))["NAME"]);

            Assert.Contains(await Get(c, "api/GetCustomerList"), x => (string)x["CUSID"] == mob && (string)x["NAME"] == "Loyal " + tag);
            Assert.Contains(await Get(c, "api/GetCustomerListMin"), x => (string)x["CUSID"] == mob);
            // The name search matches regardless of case and finds just this member.
            var paged = await Get(c, $"api/GetCustomerListPaged?currentPage=1&maxResultCount=5&NAME_Like=loyal {tag}");
            Assert.Equal(1, (int)paged["total"]);
            Assert.Equal(mob, (string)paged["result"].Single()["CUSID"]);
            paged = await Get(c, $"api/GetCustomerListPaged?currentPage=1&maxResultCount=5&MOBILE_Like={mob}");
            Assert.Equal("Patan", (string)paged["result"].Single()["ADDRESS"]);

            var missing = await c.GetAsync("api/GetCustomer?id=none" + tag);
            // An unknown id in the loyalty store gives 400 with a not-found message.
            Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
            Assert.Contains("not found", (string)(await Api.Read(missing))["result"]);
        }
    }
}
