/*
 * Login data read and written as BSON: the submitted credentials, the user's profile and settings,
 * and an expiry. Stored fields that this class lacks are skipped when read.
 */
using MongoDB.Bson.Serialization.Attributes;
using SPA_API.DataAccess;

namespace SPA_API.Models
{
    [BsonIgnoreExtraElements]
    public class TokenInfo
    {
        public string user { get; set; }
        public string password { get; set; }
        public User userProfile { get; set; }
        public Settings setting { get; set; }
        /// <summary>
        /// Seconds since 1970-01-01 UTC, compared with DAccess.ToUnixEpochDate.
        /// </summary>
        public long expiry { get; set; }
    }
}
