/*
 * Integration tests for the customer-app endpoints: service catalogue, cart lifecycle and the
 * appointment-request flow, run against the in-process Api host and its MongoDB (Api.Db). App
 * mints a bearer JWT so a client acts as a given customer. Services seeds two services through the
 * staff endpoint, Customer writes a customer document, and Cart fills a cart with two timed items.
 * Every test builds names from Api.Unique so runs sharing collections do not see each other's
 * data. The request test walks confirm, staff listing, approval, billing and payment, and removes
 * the Schedule document it inserted in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SPA_API.Tests
{
    /// <summary>Customer app catalogue, cart and booking requests.</summary>
    public class AppTests
    {
        /// <summary>
        /// Appointment date sent with every cart request. The rule test sends the following day to
        /// break the one-date-per-cart rule.
        /// </summary>
        private const string Date = "2027-03-20T00:00:00";

        /// <summary>
        /// Builds a client that acts as customerId: an HS256 JWT valid for one hour whose Name
        /// claim is the id. With key left null the configured ExternalJwt:SecretKey signs it.
        /// Passing any other key yields a token the API must refuse, which the catalogue test
        /// checks.
        /// </summary>
        private static HttpClient App(Api api, string customerId, string key = null)
        {
            key ??= api.Services.GetRequiredService<IConfiguration>()["ExternalJwt:SecretKey"];
            var token = new JwtSecurityTokenHandler().CreateEncodedJwt(new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, customerId) }),
                Expires = DateTime.UtcNow.AddHours(1),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha256)
            });
            var client = api.CreateClient();
            // The bearer header is set on the client's defaults, so every request from this client
            // carries the token.
            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + token);
            return client;
        }

        /// <summary>Two services (SV001, SV002) at KTM with a room and an employee; returns their ids.</summary>
        private static async Task<int[]> Services(HttpClient staff, string name)
        {
            await staff.GetStringAsync("api/GetOutlet");   // syncs the Branch collection with the POS outlets
            foreach (var code in new[] { "SV001", "SV002" })
            {
                // Each service lasts 30 minutes, maps to POS code SV001 or SV002, is offered only
                // at KTM and has one employee and one room named after the run. No price is sent,
                // so the 1500 and 2000 prices asserted later do not come from this body.
                var body = Api.Json(new { mode = "add", data = new {
                    SERVICEID = 0, DESCRIPTION = $"{name} {code}", MappingCode = code, TIMEDURATION_MIN = 30,
                    branches = new[] { new { branchId = "KTM", branchName = "Kathmandu" } },
                    employees = new[] { new { id = 1, name = "Emp " + name } },
                    rooms = new[] { new { id = "R" + name, name = "Room " + name } } } });
                var res = await staff.PostAsync("api/SaveService", body);
                Assert.True(res.IsSuccessStatusCode, await res.Content.ReadAsStringAsync());
            }
            // Selects the run's services by DESCRIPTION prefix and sorts by description, so ids[0]
            // is the SV001 service and ids[1] the SV002 one. The name goes into the regex
            // unescaped, so callers pass plain letters and digits.
            var docs = await Api.Db.GetCollection<BsonDocument>("Service")
                .Find(new BsonDocument("DESCRIPTION", new BsonRegularExpression("^" + name))).Sort("{DESCRIPTION: 1}").ToListAsync();
            return docs.Select(d => d["_id"].ToInt32()).ToArray();
        }

        /// <summary>
        /// Writes a customer straight to the Customer collection with _id "C"+u and mobile "97"+u.
        /// The returned id is what App puts into the JWT Name claim.
        /// </summary>
        private static async Task<string> Customer(string u)
        {
            await Api.Db.GetCollection<BsonDocument>("Customer").InsertOneAsync(
                new BsonDocument { { "_id", "C" + u }, { "NAME", "Cust " + u }, { "MOBILE", "97" + u } });
            return "C" + u;
        }

        /// <summary>
        /// Adds each service at KTM on Date, pairing ids in order with 10:30 and 14:30. Zip stops
        /// at the shorter list, so a single id adds one 10:30 item. Returns cartId from the last
        /// response; an empty ids array leaves cart null and the indexer throws.
        /// </summary>
        private static async Task<string> Cart(HttpClient app, int[] ids)
        {
            JToken cart = null;
            foreach (var (id, time) in ids.Zip(new[] { "10:30", "14:30" }))
            {
                var res = await app.PostAsync("api/addItemToCart", Api.Json(new { serviceId = id, appointmentTime = time, outletId = "KTM", appointmentDate = Date }));
                cart = await Api.Read(res);
                Assert.True(res.IsSuccessStatusCode, cart.ToString());
            }
            return (string)cart["cartId"];
        }

        private static async Task<JToken> Get(HttpClient c, string url) => await Api.Read(await c.GetAsync(url));

        /// <summary>
        /// Reads the raw Cart document, bypassing the API, so tests can see status and payment
        /// fields after the cart is gone from getCart.
        /// </summary>
        private static Task<BsonDocument> Stored(string cartId) =>
            Api.Db.GetCollection<BsonDocument>("Cart").Find(new BsonDocument("_id", cartId)).FirstAsync();

        [Fact]
        public async Task CataloguePagesSearchesWithPosPricesAndGivesOutlets()
        {
            using var api = new Api();
            var name = "Cat" + Api.Unique();
            var ids = await Services(await api.Staff(), name);
            var app = App(api, "C" + Api.Unique());

            // Two services match the name. Page 2 with page size 1 therefore holds only the second
            // in description order, SV002, whose mrp is 2000.
            var page = await Get(app, $"api/GetServiceListForApp?branchId=KTM&pageNo=2&pageSize=1&serviceName={name}");
            Assert.Equal(2, (int)page["pageInfo"]["totalRecords"]);
            var item = Assert.Single(page["data"]);
            Assert.Equal(ids[1], (int)item["id"]);
            Assert.Equal(2000m, (decimal)item["mrp"]);
            Assert.EndsWith("images/SV002.jpg", (string)item["imagePath"]);

            // A name matching nothing gives zero records and no data. PKR is not among the
            // services' branches, so that query with page size 0 returns an empty response.
            var none = await Get(app, $"api/GetServiceListForApp?branchId=KTM&pageNo=1&pageSize=10&serviceName=none{name}");
            Assert.Equal(0, (int)none["pageInfo"]["totalRecords"] + none["data"].Count());
            Assert.Empty(await Get(app, $"api/GetServiceListForApp?branchId=PKR&pageNo=1&pageSize=0&serviceName={name}"));

            // Only KTM was listed in the services' branches, so exactly one outlet comes back.
            Assert.Equal("KTM", (string)Assert.Single(await Get(app, $"api/GetServiceOutlets?serviceId={ids[0]}"))["branchId"]);

            // A request with no Authorization header is refused with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.CreateClient().GetAsync("api/GetServiceOutlets?serviceId=1")).StatusCode);
            // A token signed with a different key is refused with 401 as well.
            var forged = App(api, "Cx", "another key of at least thirty two bytes long");
            Assert.Equal(HttpStatusCode.Unauthorized, (await forged.GetAsync("api/getCart")).StatusCode);
        }

        [Fact]
        public async Task CartShowsEachStepAndClearCancelsIt()
        {
            using var api = new Api();
            var u = Api.Unique();
            var ids = await Services(await api.Staff(), "Cart" + u);
            var app = App(api, await Customer(u));

            // With no cart yet, getCart answers 404. createCart answers 201 and yields an empty
            // items list.
            Assert.Equal(HttpStatusCode.NotFound, (await app.GetAsync("api/getCart")).StatusCode);
            var created = await app.PostAsync("api/createCart", Api.Json(new { outletId = "KTM", appointmentDate = Date }));
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            Assert.Empty((await Get(app, "api/getCart"))["items"]);

            var cartId = await Cart(app, ids);
            var cart = await Get(app, "api/getCart");
            Assert.Equal(cartId, (string)cart["cartId"]);
            // Unit prices come back in the order the items were added: 1500 for SV001, then 2000
            // for SV002.
            Assert.Equal(new[] { 1500m, 2000m }, cart["items"].Select(i => (decimal)i["unitPrice"]));
            Assert.Null(cart["extraElements"]);

            // Quantity 3 on the SV002 line gives totalPrice 3 × 2000 = 6000; the tuple compare
            // checks both values at once.
            await app.PostAsync("api/updateCartItem", Api.Json(new { serviceId = ids[1], quantity = 3 }));
            var updated = (await Get(app, "api/getCart"))["items"][1];
            Assert.Equal((3, 6000m), ((int)updated["quantity"], (decimal)updated["totalPrice"]));
            // Items are removed by a GET with the service id in the path; afterwards only the
            // SV002 line remains.
            await app.GetAsync($"api/removeCartItem/{ids[0]}");
            Assert.Equal(ids[1], (int)Assert.Single((await Get(app, "api/getCart"))["items"])["serviceId"]);

            // clearCart answers 204 and getCart is 404 again. The stored document is not deleted;
            // its status becomes 4, the same status the reject test expects.
            Assert.Equal(HttpStatusCode.NoContent, (await app.GetAsync("api/clearCart")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await app.GetAsync("api/getCart")).StatusCode);
            Assert.Equal(4, (await Stored(cartId))["status"].ToInt32());
        }

        [Fact]
        public async Task CartRefusesOtherOutletDateDuplicateSecondCartAndZeroQuantity()
        {
            using var api = new Api();
            var u = Api.Unique();
            var ids = await Services(await api.Staff(), "Rule" + u);
            var app = App(api, await Customer(u));
            // A one-item cart (SV001 at KTM on Date), so each refused request below breaks exactly
            // one rule.
            await Cart(app, ids.Take(1).ToArray());

            // Expects a 400 and the exact refusal text in the "result" field.
            async Task Refused(string url, object body, string message)
            {
                var res = await app.PostAsync(url, Api.Json(body));
                Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
                Assert.Equal(message, (string)(await Api.Read(res))["result"]);
            }
            await Refused("api/addItemToCart", new { serviceId = ids[1], outletId = "LTP", appointmentDate = Date }, "Cannot add multiple outlet service in the same cart.");
            await Refused("api/addItemToCart", new { serviceId = ids[1], outletId = "KTM", appointmentDate = "2027-03-21" }, "Cannot add multiple appointment dates in the same cart.");
            await Refused("api/addItemToCart", new { serviceId = ids[0], outletId = "KTM", appointmentDate = Date }, "Service already exists in the cart.");
            // Every field but the zero quantity is valid, so only the quantity rule can refuse it.
            await Refused("api/addItemToCart", new { serviceId = ids[1], quantity = 0, outletId = "KTM", appointmentDate = Date }, "Quantity must be greater than zero.");
            // A second createCart is refused while the open cart exists.
            await Refused("api/createCart", new { outletId = "KTM", appointmentDate = Date }, "Cart already exists for this user.");
            // None of the refused requests changed the cart; it still holds its single item.
            Assert.Single((await Get(app, "api/getCart"))["items"]);
        }

        [Fact]
        public async Task RequestIsSubmittedApprovedBilledWithSchemeAndPaid()
        {
            // Customer from the loyalty store; 9841000001 is a GOLD (15%) member at the POS.
            using var api = new Api(new Dictionary<string, string> { ["LoyaltySettings:LoyaltyEnable"] = "true" });
            var staff = await api.Staff();
            var ids = await Services(staff, "Req" + Api.Unique());
            // The customer id here is the loyalty member's mobile number rather than a seeded "C"
            // id.
            var app = App(api, "9841000001");
            // Because this customer id is fixed across runs, any cart left over from an earlier
            // run is cleared first.
            await app.GetAsync("api/clearCart");
            var cartId = await Cart(app, ids);

            // confirmCart takes no body; it moves the cart to pending approval, where both the
            // customer's pending list and the staff list show it.
            Assert.Equal(HttpStatusCode.OK, (await app.PostAsync("api/confirmCart", null)).StatusCode);
            Assert.Contains(await Get(app, "api/getApprovalPendingCarts"), c => (string)c["cartId"] == cartId);
            var listed = (await Get(staff, "api/AppointmentRequest/Get?branchId=KTM")).Single(c => (string)c["cartId"] == cartId);
            // The staff list counts both services and shows the customer's name taken from the
            // loyalty store.
            Assert.Equal(2, (int)listed["serviceCount"]);
            Assert.Equal("Asha Shrestha", (string)listed["customerName"]);
            Assert.Equal(cartId, (string)(await Get(staff, $"api/AppointmentRequest/Detail?cartId={cartId}"))["cartId"]);

            var schedules = Api.Db.GetCollection<BsonDocument>("Schedule");
            var last = await schedules.Find(new BsonDocument()).Sort("{_id: -1}").Limit(1).FirstOrDefaultAsync();
            // The new schedule id is one above the highest _id, or 1 when the collection is empty.
            var scheduleId = (last?["_id"].ToInt32() ?? 0) + 1;
            // A schedule with STATUS 2 and no service lines for the same customer, date and
            // branch; approval links the cart to it.
            await schedules.InsertOneAsync(new BsonDocument { { "_id", scheduleId }, { "GUID", Guid.NewGuid().ToString() },
                { "CUSTOMER", new BsonDocument("_id", "9841000001") },
                { "DATE", DateTime.Parse(Date) }, { "branch", new BsonDocument("_id", "KTM") },
                { "multipleServiceList", new BsonArray() }, { "STATUS", 2 } });
            // The inserted schedule is deleted in finally even when an assertion fails.
            try
            {
                // Before approval, getApprovedCart answers 404 for this cart.
                Assert.Equal(HttpStatusCode.NotFound, (await app.GetAsync($"api/getApprovedCart?cartId={cartId}")).StatusCode);
                var approved = await staff.PostAsync("api/AppointmentRequest/Approve", Api.Json(new { cartId, scheduleId }));
                Assert.Equal("Approved", (string)(await Api.Read(approved))["result"]);
                var detail = await Get(staff, $"api/AppointmentRequest/Detail?cartId={cartId}");
                // Once approved, the request no longer has a staff detail view and this message is
                // returned.
                Assert.Equal("Request is already processed or does not exists", (string)detail["result"]);

                var bill = await Get(app, $"api/getApprovedCart?cartId={cartId}");
                // Worked bill: 1500 + 2000 = 3500; 15% discount = 525; VAT 386.75 is 13% of 2975
                // (3500 − 525); grand total is 2975 + 386.75 = 3361.75.
                Assert.Equal(3500m, (decimal)bill["totalAmount"]);
                Assert.Equal(525m, (decimal)bill["discount"]);
                Assert.Equal(386.75m, (decimal)bill["vat"]);
                Assert.Equal(3361.75m, (decimal)bill["grandTotal"]);
                Assert.Equal(1009m, (decimal)bill["minAdvanceDue"]);
                // Per line for SV001: 1500 − 225 (15%) = 1275, plus 13% VAT of 165.75, gives
                // 1440.75.
                Assert.Equal(1440.75m, (decimal)bill["items"].Single(i => (int)i["serviceId"] == ids[0])["netAmount"]);

                // Another customer cannot see the approved cart (404) and cannot pay for it (401).
                var other = App(api, "9841000002");
                Assert.Equal(HttpStatusCode.NotFound, (await other.GetAsync($"api/getApprovedCart?cartId={cartId}")).StatusCode);
                // The payment amount, 2450, lies between the 1009 minimum advance and the 3361.75
                // grand total.
                var payment = new { cartId, paymentMode = "card", traceId = "T" + cartId, amount = 2450 };
                Assert.Equal(HttpStatusCode.Unauthorized, (await other.PostAsync("api/confirmPayment", Api.Json(payment))).StatusCode);

                // After payment the cart has status 3 and keeps the traceId, and the linked
                // schedule's STATUS drops from 2 to 0.
                Assert.Equal(HttpStatusCode.OK, (await app.PostAsync("api/confirmPayment", Api.Json(payment))).StatusCode);
                var cart = await Stored(cartId);
                Assert.Equal(3, cart["status"].ToInt32());
                Assert.Equal("T" + cartId, cart["payment"]["traceId"].AsString);
                Assert.Equal(0, (await schedules.Find(new BsonDocument("_id", scheduleId)).FirstAsync())["STATUS"].ToInt32());
            }
            finally
            {
                await schedules.DeleteOneAsync(new BsonDocument("_id", scheduleId));
            }
        }

        [Fact]
        public async Task RequestRejectCancelsWithRemarks()
        {
            using var api = new Api();
            var staff = await api.Staff();
            var u = Api.Unique();
            var app = App(api, await Customer(u));
            var cartId = await Cart(app, await Services(staff, "Rej" + u));
            await app.PostAsync("api/confirmCart", null);

            // Rejecting takes the cart id and free-text remarks, made unique per run here so the
            // assertion cannot match another run's cart.
            var res = await staff.PostAsync("api/AppointmentRequest/Reject", Api.Json(new { cartId, remarks = "No slot " + u }));
            Assert.Equal(HttpStatusCode.OK, res.StatusCode);
            Assert.DoesNotContain(await Get(staff, "api/AppointmentRequest/Get?branchId=KTM"), c => (string)c["cartId"] == cartId);
            // This customer is new to this test, so once rejected the pending list is empty.
            Assert.Empty(await Get(app, "api/getApprovalPendingCarts"));
            var cart = await Stored(cartId);
            // A rejected cart is stored with status 4, the same as a cleared one, and keeps the
            // remarks.
            Assert.Equal(4, cart["status"].ToInt32());
            Assert.Equal("No slot " + u, cart["remarks"].AsString);
            // After rejection, the staff detail request answers 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await staff.GetAsync($"api/AppointmentRequest/Detail?cartId={cartId}")).StatusCode);
        }
    }
}
