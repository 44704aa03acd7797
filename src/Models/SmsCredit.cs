using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SPA_API.Models
{
    /// <summary>
    /// Credit reply of the SMS gateway. No field of it is read here; the reply is handed back
    /// to the caller as the gateway sent it.
    /// </summary>
    public class SmsCredit
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Fields { get; set; }
    }
}
