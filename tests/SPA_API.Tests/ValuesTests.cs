/*
 * Sends one request per HTTP verb to the values routes, comparing exact body text for the GETs and
 * only the status code for POST, PUT and DELETE.
 */
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace SPA_API.Tests
{
    public class ValuesTests
    {
        [Fact]
        public async Task ValuesAnswersAsTheControllerSays()
        {
            using var api = new Api();
            var client = api.CreateClient();
            // The expected text is exact serialized JSON, so any change in quoting or spacing
            // fails.
            Assert.Equal("[\"value1\",\"value2\"]", await client.GetStringAsync("api/values"));
            Assert.Equal("value", await client.GetStringAsync("api/values/5"));
            // Only the status is checked; response bodies are ignored.
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("api/values", Api.Json("a"))).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await client.PutAsync("api/values/5", Api.Json("b"))).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync("api/values/5")).StatusCode);
        }
    }
}
