/*
 * Drives the treatment endpoints end to end. Bookings and customers are written straight into the
 * database. Treatments are saved through api/saveTreatment as a multipart form, with the JSON in a
 * part named data and any uploads in parts named files. They are then read back through the load,
 * list, follow-up and history endpoints. Saved uploads land under the web root at the paths their
 * links give, and the first test removes that folder in a finally block. The email test finds the
 * mail left as an .eml file in a stubs/outbox folder above the test binaries and decodes its PDF
 * attachment.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using SPA_API.Models;
using Xunit;

namespace SPA_API.Tests
{
    public class TreatmentTests
    {
        private static readonly Random Rnd = new Random();

        /// <summary>A customer and a booking for them, stored as the program stores them; returns the booking id.</summary>
        private static async Task<int> Booking(string u, DateTime date)
        {
            var customer = new Customer { CUSID = "C" + u, NAME = "Pat" + u, MOBILE = "98" + u };
            var customers = Api.Db.GetCollection<Customer>("Customer");
            // The customer is inserted only when no document has its CUSID as _id, so calling
            // Booking twice with the same suffix does not hit a duplicate key.
            if (await customers.CountDocumentsAsync(new BsonDocument("_id", customer.CUSID)) == 0)
                await customers.InsertOneAsync(customer);
            // Nine-digit booking id, from 100,000,000 to 999,999,999.
            var id = 100_000_000 + Rnd.Next(900_000_000);
            await Api.Db.GetCollection<ScheduleInterface>("Schedule").InsertOneAsync(new ScheduleInterface
            {
                ScheduleId = id, GUID = Guid.NewGuid().ToString(), CUSTOMER = customer, DATE = date, ENTRYDATE = date,
                multipleServiceList = new() { new ScheduleDetails { STARTTIME = "10:00 AM", ENDTIME = "11:00 AM" } }
            });
            return id;
        }

        /// <summary>
        /// DocumentId 0 marks a new treatment, while edits pass the DocumentId read back after the
        /// first save. The date is sent as yyyy-MM-dd, and the e-mail address built from u is what
        /// the email test searches for.
        /// </summary>
        private static JObject Treatment(int sid, string u, DateTime date, int followUp = 7, int docId = 0) => JObject.FromObject(new
        {
            DocumentId = docId, ScheduleId = sid, DATE = date.ToString("yyyy-MM-dd"), FollowUpPeriod = followUp,
            Patient = new { CUSID = "C" + u, NAME = "Pat" + u, MOBILE = "98" + u, EMAIL = $"p{u}@example.com" },
            Healer = new { EMPLOYEEID = 1, NAME = "Healer" + u },
            Prescriptions = new[] { new { id = 1, DESCA = "Cream " + u } }
        });

        private static async Task<HttpResponseMessage> Save(HttpClient c, JObject t, params string[] files)
        {
            var form = new MultipartFormDataContent { { new StringContent(t.ToString()), "data" } };
            // Each upload's content is "content of " plus its name, which lets the test compare
            // the saved file on disk.
            foreach (var f in files)
                form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes("content of " + f)), "files", f);
            return await c.PostAsync("api/saveTreatment", form);
        }

        /// <summary>
        /// The booking id travels as a string inside data.
        /// </summary>
        private static async Task<HttpResponseMessage> Load(HttpClient c, int sid) =>
            await c.PostAsync("api/loadTreatmentByScheduleId", Api.Json(new { data = new { sid = sid.ToString() } }));

        /// <summary>
        /// An eight-digit number used in ids, names and mobiles, so 98 plus it gives a ten-digit
        /// mobile.
        /// </summary>
        private static string Digits() => Rnd.Next(10_000_000, 99_999_999).ToString();

        /// <summary>
        /// A UTC midnight from 1 January 2040 up to 4,999 days later.
        /// </summary>
        private static DateTime FreeDate() => new DateTime(2040, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(Rnd.Next(5000));

        [Fact]
        public async Task SaveWritesDocumentsWhereLinksPointEditKeepsThemLoadAndDelete()
        {
            using var api = new Api();
            var c = await api.Staff();
            var u = Digits();
            var sid = await Booking(u, DateTime.UtcNow.Date);
            // Web root of the hosted app, where the links below resolve to files.
            var root = api.Services.GetRequiredService<IWebHostEnvironment>().WebRootPath;
            try
            {
                var res = await Save(c, Treatment(sid, u, DateTime.UtcNow.Date), "a.txt", "b.txt");
                Assert.Equal(HttpStatusCode.OK, res.StatusCode);
                var t = (await Api.Read(await Load(c, sid)))["result"];
                var links = t["TreatmentDocuments"].Values<string>().ToArray();
                // Links take the form /TreatmentDocs/{booking id}/{file name}, in upload order.
                Assert.Equal(new[] { $"/TreatmentDocs/{sid}/a.txt", $"/TreatmentDocs/{sid}/b.txt" }, links);
                foreach (var l in links)
                    Assert.Equal("content of " + Path.GetFileName(l), File.ReadAllText(Path.Combine(root, l.TrimStart('/'))));

                // The edit carries the stored DocumentId, so it updates this treatment instead of
                // counting as a second one for the booking.
                var edit = Treatment(sid, u, DateTime.UtcNow.Date, docId: (int)t["DocumentId"]);
                edit["TreatmentNotes"] = "edited";
                Assert.Equal(HttpStatusCode.OK, (await Save(c, edit, "c.txt")).StatusCode);
                t = (await Api.Read(await Load(c, sid)))["result"];
                Assert.Equal("edited", (string)t["TreatmentNotes"]);
                // The new upload is appended after a.txt and b.txt, which stay listed and on disk.
                Assert.Equal(links.Append($"/TreatmentDocs/{sid}/c.txt"), t["TreatmentDocuments"].Values<string>());
                Assert.All(t["TreatmentDocuments"].Values<string>(), l => Assert.True(File.Exists(Path.Combine(root, l.TrimStart('/')))));

                res = await c.PostAsync("api/deleteTreatment", Api.Json(new { mode = "delete", data = new { DocumentId = (int)t["DocumentId"] } }));
                Assert.Equal(HttpStatusCode.OK, res.StatusCode);
                // Once the treatment is deleted, loading by the booking id is a bad request.
                Assert.Equal(HttpStatusCode.BadRequest, (await Load(c, sid)).StatusCode);

                // A patient without id whom no customer's mobile matches is kept as stored; a
                // treatment saved without documents takes its first ones on edit.
                var plain = Treatment(sid, u, DateTime.UtcNow.Date);
                plain["Patient"] = JObject.FromObject(new { NAME = "Walk-in " + u, MOBILE = "97" + u });
                Assert.Equal(HttpStatusCode.OK, (await Save(c, plain)).StatusCode);
                t = (await Api.Read(await Load(c, sid)))["result"];
                Assert.Equal("Walk-in " + u, (string)t["Patient"]["NAME"]);
                // DocumentId is copied from the loaded treatment so the next save is an edit.
                plain["DocumentId"] = t["DocumentId"];
                Assert.Equal(HttpStatusCode.OK, (await Save(c, plain, "d.txt")).StatusCode);
                // The edit's single upload becomes the whole document list.
                Assert.Equal(new[] { $"/TreatmentDocs/{sid}/d.txt" }, (await Api.Read(await Load(c, sid)))["result"]["TreatmentDocuments"].Values<string>());
            }
            finally
            {
                // Runs even when an assertion fails, removing this booking's upload folder.
                var dir = Path.Combine(root, "TreatmentDocs", sid.ToString());
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        [Fact]
        public async Task SaveRefusesMissingNamesOrMobileAndASecondTreatmentForTheBooking()
        {
            using var api = new Api();
            var c = await api.Staff();
            var u = Digits();
            var sid = await Booking(u, DateTime.UtcNow.Date);
            // Each case blanks one field (the patient's name, the healer's name or the patient's
            // mobile) and expects 400 with the matching message in result.
            foreach (var (path, message) in new[] { ("Patient", "Patient name cannot be empty or  null"),
                ("Healer", "Staff name cannot emptybe  or null"), ("Mobile", "Mobile  cannot be empty or null") })
            {
                var t = Treatment(sid, u, DateTime.UtcNow.Date);
                if (path == "Mobile") t["Patient"]["MOBILE"] = ""; else t[path]["NAME"] = "";
                var res = await Save(c, t);
                Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
                Assert.Equal(message, (string)(await Api.Read(res))["result"]);
            }
            // With every field set, the first save succeeds.
            Assert.Equal(HttpStatusCode.OK, (await Save(c, Treatment(sid, u, DateTime.UtcNow.Date))).StatusCode);
            // A second new treatment for the same booking is refused and leaves a single Treatment
            // document with that ScheduleId.
            var again = await Save(c, Treatment(sid, u, DateTime.UtcNow.Date));
            Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
            Assert.Equal("Duplicate Entry", (string)(await Api.Read(again))["result"]);
            Assert.Equal(1, await Api.Db.GetCollection<BsonDocument>("Treatment").CountDocumentsAsync(new BsonDocument("ScheduleId", sid)));
        }

        [Fact]
        public async Task ListsPageAndFilterWithTheirMitiDayDetailsAndPatientHistory()
        {
            using var api = new Api();
            var c = await api.Staff();
            var u = Digits();
            var d1 = FreeDate();
            var d2 = d1.AddDays(1);
            // Inserts a Miti row keyed by date for d1 and d2; a write error means the date already
            // has a row, which is then used as it is.
            foreach (var d in new[] { d1, d2 })
                try { await Api.Db.GetCollection<BsonDocument>("DateMiti").InsertOneAsync(new BsonDocument { { "_id", d }, { "MITI", "M" + u + d.Day } }); }
                catch (MongoWriteException) { } // a row for that date is already there
            // The stored Miti of d2 is read back, because the insert above may not be the one that
            // wrote it.
            var miti = await Api.Db.GetCollection<BsonDocument>("DateMiti").Find(new BsonDocument("_id", d2)).FirstAsync();
            var s1 = await Booking(u, d1);
            var s2 = await Booking(u, d2);
            Assert.Equal(HttpStatusCode.OK, (await Save(c, Treatment(s1, u, d1))).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await Save(c, Treatment(s2, u, d2))).StatusCode);

            async Task<JToken> List(string q) => await Api.Read(await c.GetAsync("api/GetTreatmentList?" + q));
            // Pages of one row each over the patient's two treatments: page 1 holds the later date
            // d2, page 2 the earlier d1, and total counts both. The lowercase pat still matches
            // Pat.
            var page1 = await List($"currentPage=1&maxResultCount=1&Patient_like=pat{u}");
            var page2 = await List($"currentPage=2&maxResultCount=1&Patient_like=pat{u}");
            Assert.Equal(2, (int)page1["total"]);
            Assert.Equal(d2.ToString("yyyy-MM-dd"), (string)page1["result"].Single()["DATE"]);
            Assert.Equal(miti["MITI"].AsString, (string)page1["result"][0]["Miti"]);
            // No files were uploaded, so hasDocument reads No.
            Assert.Equal("No", (string)page1["result"][0]["hasDocument"]);
            Assert.Equal(d1.ToString("yyyy-MM-dd"), (string)page2["result"].Single()["DATE"]);
            // The mobile and date filters together leave only the d1 treatment.
            var byMobileAndDate = await List($"currentPage=1&maxResultCount=10&Mobile_like=98{u}&Date_like={d1:yyyy-MM-dd}");
            Assert.Equal(1, (int)byMobileAndDate["total"]);
            Assert.Equal("Pat" + u, (string)byMobileAndDate["result"].Single()["Patient"]);
            // HEALER in capitals still matches both treatments, whose healer is Healer plus u.
            Assert.Equal(2, (int)(await List($"currentPage=1&maxResultCount=10&Healer_like=HEALER{u}"))["total"]);

            // The day's details include this patient's d1 treatment, identified by its booking id.
            var day = await Api.Read(await c.GetAsync($"api/getTreatmentListDetails?date={d1:yyyy-MM-dd}"));
            Assert.Equal(s1, (int)day.Single(t => (string)t["Patient"]["CUSID"] == "C" + u)["ScheduleId"]);

            // Page 2 of size 1 of the patient's history holds the older treatment s1, and the
            // total comes in the X-Total-Count header rather than the body.
            var res = await c.GetAsync($"api/getPatientTreatmentHistory?id=C{u}&currentPage=2&maxResultCount=1");
            Assert.Equal("2", res.Headers.GetValues("X-Total-Count").Single());
            Assert.Equal(s1, (int)(await Api.Read(res))["result"].Single()["ScheduleId"]);
        }

        [Fact]
        public async Task FollowUpListGivesTheDatePlusTheFollowUpPeriod()
        {
            using var api = new Api();
            var c = await api.Staff();
            var u = Digits();
            var d = FreeDate();
            // Booking on d with a follow-up period of 9 days.
            Assert.Equal(HttpStatusCode.OK, (await Save(c, Treatment(await Booking(u, d), u, d, followUp: 9))).StatusCode);
            // A treatment entered at a time of day is on that day's list too.
            var later = Digits();
            var t = Treatment(await Booking(later, d), later, d);
            // The date is replaced by d at 15:30 in sortable form.
            t["DATE"] = d.AddHours(15.5).ToString("s");
            Assert.Equal(HttpStatusCode.OK, (await Save(c, t)).StatusCode);
            var list = await Api.Read(await c.GetAsync($"api/getFollowUpList?TreatmentDate={d:yyyy-MM-dd}"));
            // The row for this mobile appears exactly once on d's list, although its time is
            // 15:30.
            Assert.Single(list, x => (string)x["Mobile"] == "98" + later);
            var row = list.Single(x => (string)x["Mobile"] == "98" + u);
            Assert.Equal(d.ToString("yyyy-MM-dd"), (string)row["TreatmentDate"]);
            // FollowupDate is TreatmentDate plus the period: d plus 9 days.
            Assert.Equal(d.AddDays(9).ToString("yyyy-MM-dd"), (string)row["FollowupDate"]);
            Assert.Equal("Pat" + u, (string)row["PatientName"]);
        }

        [Fact]
        public async Task SendTreatmentEmailLeavesAMessageWithThePdfInTheOutbox()
        {
            using var api = new Api();
            var c = await api.Staff();
            var u = Digits();
            // Uses booking id 1 with no booking stored, and sends the treatment as the whole JSON
            // body.
            var res = await c.PostAsync("api/sendTreatmentEmail", Api.Json(Treatment(1, u, DateTime.UtcNow.Date)));
            Assert.Equal(HttpStatusCode.OK, res.StatusCode);
            Assert.Equal("ok", (string)(await Api.Read(res))["status"]);

            // Walks up from the test binaries' folder until one holds stubs/outbox.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "outbox"))) dir = dir.Parent;
            // Single picks out the one mail addressed to this patient.
            var mail = Directory.GetFiles(Path.Combine(dir.FullName, "stubs", "outbox"), "*.eml")
                .Select(File.ReadAllText).Single(m => m.Contains($"To: p{u}@example.com"));
            Assert.Contains("Content-Type: application/pdf", mail);
            // The attachment body starts after the blank line that ends the headers following
            // Content-Disposition: attachment.
            var body = mail.Substring(mail.IndexOf("\r\n\r\n", mail.IndexOf("Content-Disposition: attachment")) + 4);
            // The base64 runs up to the next boundary line and has its line breaks removed before
            // decoding. Latin-1 then maps every byte to one character, so the PDF text can be
            // searched.
            var pdf = Encoding.Latin1.GetString(Convert.FromBase64String(body.Split("\r\n--")[0].Replace("\r\n", "")));
            // The decoded bytes begin with the PDF header and contain the patient's name as plain
            // text.
            Assert.StartsWith("%PDF-", pdf);
            Assert.Contains("Pat" + u, pdf);
        }
    }
}
