using System;
using MongoDB.Bson.Serialization.Attributes;

namespace SPA_API.Models
{
    /// <summary>
    /// Documents carry a generated _id that is never read, so it is skipped on load.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class RefreshToken
    {
        public string UserId { get; set; }
        public string Token { get; set; }
        public DateTime Expires { get; set; }
        public DateTime Created { get; set; }
        public string CreatedByIp { get; set; }
        public DateTime? Revoked { get; set; }
        public string RevokedByIp { get; set; }
        public string ReasonRevoked { get; set; }
        public string ReplacedByToken { get; set; }
        /// <summary>
        /// Compared in UTC, so an Expires read back from MongoDB (UTC) and one just created
        /// (local) give the same answer.
        /// </summary>
        [BsonIgnore]
        public bool IsExpired => DateTime.UtcNow >= Expires.ToUniversalTime();
        [BsonIgnore]
        public bool IsRevoked => Revoked != null;
        [BsonIgnore]
        public bool IsActive => !IsRevoked && !IsExpired;
    }
}
