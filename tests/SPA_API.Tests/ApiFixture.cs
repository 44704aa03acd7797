using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SPA_API.Tests
{
    /// <summary>
    /// The real program (Startup) in memory, talking to the stand-ins that test.sh starts.
    /// Settings given here override appsettings.json.
    /// </summary>
    public class Api : WebApplicationFactory<Program>
    {
        private readonly Dictionary<string, string> settings;

        public Api(Dictionary<string, string> settings = null)
        {
            this.settings = settings ?? new Dictionary<string, string>();
        }

        protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder)
        {
            builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(settings));
        }

        /// <summary>The in-memory host has no remote address; a real client always has one.</summary>
        protected override void ConfigureClient(HttpClient client)
        {
            base.ConfigureClient(client);
            client.DefaultRequestHeaders.Add("X-Forwarded-For", "127.0.0.1");
        }

        public static IMongoDatabase Db => new MongoClient("mongodb://localhost:27017").GetDatabase("SKINCLINIC");

        /// <summary>A client logged in with the seeded staff login.</summary>
        public async Task<HttpClient> Staff(string user = "admin", string password = "admin123")
        {
            var client = CreateClient();
            var res = await client.PostAsync("api/jwt", Json(new { UserId = user, Password = password }));
            Assert.True(res.IsSuccessStatusCode, await res.Content.ReadAsStringAsync());
            var body = JObject.Parse(await res.Content.ReadAsStringAsync());
            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", (string)body["accessToken"]);
            return client;
        }

        public static StringContent Json(object body) =>
            new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

        public static async Task<JToken> Read(HttpResponseMessage res)
        {
            var text = await res.Content.ReadAsStringAsync();
            return text.Length == 0 ? null : JToken.Parse(text);
        }

        /// <summary>A short text unique to this run, for names and ids.</summary>
        public static string Unique() => Guid.NewGuid().ToString("N").Substring(0, 8);
    }
}
