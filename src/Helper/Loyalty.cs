/*
 * Holds connection settings for a loyalty API and a POS API, plus a flag that switches loyalty on
 * or off.
 */
using Google.Apis.Util;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection.Metadata.Ecma335;

namespace SPA_API.Helper
{
    public class LoyaltyCredentials
    {
        public string ApiUrl { get; set; }
        public string xClientId { get; set; }
        public string xApiKey { get; set; }
        public string xApiSecret { get; set; }
        public string xCompanyId { get; set; }
        public string Referer { get; set; }
    }
    public class PosCredentials
    {
        public string ApiUrl { get; set; }
        public string Host { get; set; }
        /// <summary>
        /// Returns the first configured client, or null when clients is null or empty.
        /// </summary>
        public PosClients client => clients?.FirstOrDefault();

        /// <summary>
        /// Matches id by exact, case-sensitive comparison and returns the first match, so with
        /// duplicate ids the later entries are never chosen; returns null when none match.
        /// </summary>
        public PosClients getClient(string clientId) => clients?.FirstOrDefault(x => x.id == clientId);
        public PosClients[] clients { get; set; }
    }
    public class PosClients
    {
        public string id { get; set; }
        public string Origin { get; set; }
        public string Referer { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
    public class LoyaltySettings
    {
        public bool LoyaltyEnable { get; set; }
    }
}
