/*
 * A login user stored as BSON with UserId as its _id. Stored fields not in this class are skipped
 * when read.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace SPA_API.Models
{
    [BsonIgnoreExtraElements]
    public class User
    {
        [BsonId]
        public string UserId { get; set; }
        public string Password { get; set; }
        public string Role { get; set; }
        public string Name { get; set; }
        public string UpdatedBy { get; set; }
    }
}
