/*
 * Covers the sign-in and administration endpoints. These are login through api/jwt, refresh-cookie
 * rotation, logout, token checks, user and role saves, form preferences, and the activity log with
 * its audit entries. Anonymous and hand-authorised calls go through Bare clients with cookie
 * handling off, so each request carries only the Cookie or Authorization header the test adds.
 * api.Staff() supplies a client that the admin endpoints accept. Save posts a mode of add, edit or
 * delete with the data and requires status ok; later steps check the stored result through the
 * read endpoints or the database.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SPA_API.Tests
{
    /// <summary>Login, refresh, logout, users, roles, form preferences, activity log.</summary>
    public class SessionTests
    {
        // The refresh cookie is Secure, so a client on plain http never sends it back by itself:
        // these tests read it from Set-Cookie and send it by hand.
        private static HttpClient Bare(Api api) =>
            api.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });

        /// <summary>
        /// Posts the credentials as UserId and Password; each caller checks the response itself.
        /// </summary>
        private static Task<HttpResponseMessage> Login(HttpClient c, string user, string password) =>
            c.PostAsync("api/jwt", Api.Json(new { UserId = user, Password = password }));

        /// <summary>
        /// Picks the one Set-Cookie header starting with refreshToken=; Single throws if there is
        /// none or more than one.
        /// </summary>
        private static string SetCookie(HttpResponseMessage res) =>
            res.Headers.GetValues("Set-Cookie").Single(x => x.StartsWith("refreshToken="));

        private static Task<HttpResponseMessage> Refresh(HttpClient c, string setCookie)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, "api/refreshToken");
            // Only the name=value pair is sent back; attributes such as Secure and SameSite after
            // the first semicolon belong to Set-Cookie, not to a Cookie header.
            req.Headers.Add("Cookie", setCookie.Split(';')[0]);
            return c.SendAsync(req);
        }

        private static Task<HttpResponseMessage> Get(HttpClient c, string url, string token)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            // The token string goes in as given, scheme included, because TryAddWithoutValidation
            // skips header parsing; a null token sends no Authorization header at all.
            if (token != null) req.Headers.TryAddWithoutValidation("Authorization", token);
            return c.SendAsync(req);
        }

        private static async Task Save(HttpClient c, string url, string mode, object data)
        {
            var res = await c.PostAsync(url, Api.Json(new { mode, data }));
            // Every save endpoint used here answers with a status field of ok on success.
            Assert.Equal("ok", (string)(await Api.Read(res))["status"]);
        }

        [Fact]
        public async Task LoginGivesBearerTokenAndRefreshCookieAndRefusesWrongPassword()
        {
            using var api = new Api();
            var c = Bare(api);
            var res = await Login(c, "admin", "admin123");
            Assert.Equal(HttpStatusCode.OK, res.StatusCode);
            var body = JObject.Parse(await res.Content.ReadAsStringAsync());
            // The access token comes with its scheme prefix, so the tests put it straight into the
            // Authorization header.
            Assert.StartsWith("bearer ", (string)body["accessToken"]);
            Assert.Equal("Admin", (string)body["role"]["role"]);
            // The returned user record carries an empty password, not the stored one.
            Assert.Equal("", (string)body["user"]["Password"]);
            // Lowercased, so the attribute checks do not depend on how the server spells them.
            var cookie = SetCookie(res).ToLowerInvariant();
            Assert.Contains("secure", cookie);
            Assert.Contains("samesite=none", cookie);
            Assert.Contains("httponly", cookie);

            // A wrong password gives 401 with a fixed message in the body.
            var bad = await Login(c, "admin", "wrong");
            Assert.Equal(HttpStatusCode.Unauthorized, bad.StatusCode);
            Assert.Equal("Invalid username or password.", (string)(await Api.Read(bad))["message"]);
        }

        [Fact]
        public async Task RefreshRotatesTheCookieAndRefusesReplacedOnesAndTheirDescendants()
        {
            using var api = new Api();
            var c = Bare(api);
            var first = SetCookie(await Login(c, "admin", "admin123"));

            var res = await Refresh(c, first);
            var body = await Api.Read(res);
            Assert.Equal("ok", (string)body["status"]);
            // A token from a refresh is accepted by checkLogin just like one from a login.
            Assert.Equal(HttpStatusCode.OK, (await Get(c, "api/checkLogin", (string)body["token"])).StatusCode);
            var second = SetCookie(res);
            // Comparing only the name=value part shows the refresh issued a new cookie value, not
            // merely new attributes.
            Assert.NotEqual(first.Split(';')[0], second.Split(';')[0]);

            // Reusing the replaced cookie is refused and also revokes the one that replaced it.
            var reuse = await Refresh(c, first);
            Assert.Equal(HttpStatusCode.BadRequest, reuse.StatusCode);
            Assert.Equal("Invalid token", (string)(await Api.Read(reuse))["message"]);
            // The replacement cookie, never used yet, is now refused as well.
            Assert.Equal(HttpStatusCode.BadRequest, (await Refresh(c, second)).StatusCode);
            // A refresh with no cookie at all is a bad request.
            Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsync("api/refreshToken", null)).StatusCode);
        }

        [Fact]
        public async Task LogoutEndsTheSessionOfALoginOrARefreshOnce()
        {
            using var api = new Api();
            var c = Bare(api);
            var login = await Login(c, "admin", "admin123");
            // Logs out once with the token, then tries again: the second attempt finds no session
            // and gives 400.
            async Task LogsOutOnce(string token)
            {
                Assert.Equal("Logged out", (string)(await Api.Read(await Get(c, "api/logout", token)))["result"]);
                var again = await Get(c, "api/logout", token);
                Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
                Assert.Equal("token not found", (string)(await Api.Read(again))["result"]);
            }
            await LogsOutOnce((string)JObject.Parse(await login.Content.ReadAsStringAsync())["accessToken"]);
            // The same rule holds for a token issued by a refresh as for one issued by login.
            await LogsOutOnce((string)(await Api.Read(await Refresh(c, SetCookie(login))))["token"]);
        }

        [Fact]
        public async Task CheckLoginAcceptsOnlyAValidToken()
        {
            using var api = new Api();
            var staff = await api.Staff();
            Assert.Equal("valid", (string)(await Api.Read(await staff.GetAsync("api/checkLogin")))["result"]);
            // A default client carries no sign-in, unlike the staff client.
            var c = api.CreateClient();
            // With no Authorization header, or with a malformed token, checkLogin gives 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Get(c, "api/checkLogin", null)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Get(c, "api/checkLogin", "bearer x.y.z")).StatusCode);
        }

        [Fact]
        public async Task UserAddEditKeepsOrChangesPasswordAndDelete()
        {
            using var api = new Api();
            var staff = await api.Staff();
            var id = "u" + Api.Unique();
            var anon = Bare(api);
            await Save(staff, "api/saveuser", "add", new { UserId = id, Password = "pw1", Role = "Admin", Name = "First" });
            // The user list shows the new user with an empty password field.
            Assert.Contains(await Api.Read(await staff.GetAsync("api/getUserList")), u => (string)u["userId"] == id && (string)u["password"] == "");
            Assert.Equal(HttpStatusCode.OK, (await Login(anon, id, "pw1")).StatusCode);

            // Empty password on edit keeps the stored one.
            await Save(staff, "api/saveuser", "edit", new { UserId = id, Password = "", Role = "Admin", Name = "Second" });
            var user = await Api.Read(await staff.GetAsync("api/getUser/" + id));
            Assert.Equal(("Second", ""), ((string)user["Name"], (string)user["Password"]));
            Assert.Equal(HttpStatusCode.OK, (await Login(anon, id, "pw1")).StatusCode);

            // Letters outside ASCII are kept, so another letter in their place does not log in.
            await Save(staff, "api/saveuser", "edit", new { UserId = id, Password = "pwä", Role = "Admin", Name = "Second" });
            // After the change, the old password is refused.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Login(anon, id, "pw1")).StatusCode);
            // pw? is what an ASCII conversion would leave of pwä, and it is refused.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Login(anon, id, "pw?")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await Login(anon, id, "pwä")).StatusCode);

            await Save(staff, "api/saveuser", "delete", new { UserId = id, Name = "Second" });
            // A deleted user is read back with a success status as the JSON literal null;
            // GetStringAsync would throw on an error status.
            Assert.Equal("null", await staff.GetStringAsync("api/getUser/" + id));
            Assert.DoesNotContain(await Api.Read(await staff.GetAsync("api/getUserList")), u => (string)u["userId"] == id);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Login(anon, id, "pwä")).StatusCode);
        }

        [Fact]
        public async Task RoleAddReadEditDelete()
        {
            using var api = new Api();
            var staff = await api.Staff();
            var role = "r" + Api.Unique();
            await Save(staff, "api/saveRole", "add", new { role });
            // The role read back records admin as updatedBy.
            Assert.Equal("admin", (string)(await Api.Read(await staff.GetAsync("api/getUserRole/" + role)))["updatedBy"]);
            Assert.Contains(role, (await Api.Read(await staff.GetAsync("api/getRoleNames"))).Values<string>());
            // Editing with the same name keeps the role readable under that name.
            await Save(staff, "api/saveRole", "edit", new { role });
            Assert.Equal(role, (string)(await Api.Read(await staff.GetAsync("api/getUserRole/" + role)))["role"]);
            await Save(staff, "api/saveRole", "delete", new { role });
            // A missing role is answered with 204 No Content rather than an empty object.
            Assert.Equal(HttpStatusCode.NoContent, (await staff.GetAsync("api/getUserRole/" + role)).StatusCode);
            Assert.DoesNotContain(role, (await Api.Read(await staff.GetAsync("api/getRoleNames"))).Values<string>());
        }

        [Fact]
        public async Task FormPreferenceIsReadFromFormPreferences()
        {
            using var api = new Api();
            var staff = await api.Staff();
            var id = "form" + Api.Unique();
            var prefs = Api.Db.GetCollection<BsonDocument>("FormPreferences");
            // The preference document is written straight to the database, with the form id as
            // _id.
            await prefs.InsertOneAsync(new BsonDocument { { "_id", id }, { "pageSize", 25 }, { "columns", new BsonArray { "NAME", "MOBILE" } } });
            // The finally block removes the document even when an assertion fails.
            try
            {
                var pref = await Api.Read(await staff.GetAsync("api/getFormPreference/" + id));
                Assert.Equal(25, (int)pref["pageSize"]);
                Assert.Equal(new[] { "NAME", "MOBILE" }, pref["columns"].Values<string>());
                // An unknown form id gives 204.
                Assert.Equal(HttpStatusCode.NoContent, (await staff.GetAsync("api/getFormPreference/none" + id)).StatusCode);
            }
            finally { await prefs.DeleteOneAsync(new BsonDocument("_id", id)); }
        }

        [Fact]
        public async Task SavesAreLoggedAndReadBackWithAudits()
        {
            using var api = new Api();
            var staff = await api.Staff();
            var id = "u" + Api.Unique();
            var role = "r" + Api.Unique();
            // Five saves across the user and role forms; the log is searched below by form,
            // activity and document id.
            await Save(staff, "api/saveuser", "add", new { UserId = id, Password = "pw1", Role = "Admin", Name = "Old" });
            await Save(staff, "api/saveuser", "edit", new { UserId = id, Password = "", Role = "Admin", Name = "New" });
            await Save(staff, "api/saveuser", "delete", new { UserId = id, Name = "New" });
            await Save(staff, "api/saveRole", "add", new { role });
            await Save(staff, "api/saveRole", "delete", new { role });

            var forms = (await Api.Read(await staff.GetAsync("api/GetForms"))).Values<string>().ToList();
            Assert.Contains("User Management", forms);
            Assert.Contains("Roles", forms);

            var logs = Api.Db.GetCollection<BsonDocument>("UserActivityLog");
            // A user's log entry names its document as Name(UserId), using the name after the
            // edit. SingleAsync requires exactly one match, and AsInt32 requires the _id to be a
            // 32-bit integer.
            var editId = (await logs.Find(new BsonDocument { { "formName", "User Management" }, { "activity", "edit" }, { "documentId", $"New({id})" } }).SingleAsync())["_id"].AsInt32;
            var edit = await Api.Read(await staff.GetAsync("api/GetLogDetail?logId=" + editId));
            // Log details need a signed-in client; a default one gets 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.CreateClient().GetAsync("api/GetLogDetail?logId=" + editId)).StatusCode);
            Assert.Equal("admin", (string)edit["user"]);
            // The audits list the changed field with its old and new value.
            Assert.Contains(edit["audits"], a => (string)a["fieldName"] == "Name" && (string)a["oldValue"] == "Old" && (string)a["newValue"] == "New");

            // A role's log entry uses the role name itself as the document id.
            var delId = (await logs.Find(new BsonDocument { { "formName", "Roles" }, { "activity", "delete" }, { "documentId", role } }).SingleAsync())["_id"].AsInt32;
            var del = await Api.Read(await staff.GetAsync("api/GetLogDetail?logId=" + delId));
            // The delete entry keeps the deleted model, so its role can still be read.
            Assert.Equal(role, (string)del["model"]["role"]);
        }
    }
}
