using MongoDB.Bson.Serialization.Attributes;

namespace SPA_API.Models
{
    [BsonIgnoreExtraElements]
    public class Role
    {
        /// <summary>
        /// The role name is stored as the MongoDB _id.
        /// </summary>
        [BsonId]
        public string role { get; set; }
        public string UpdatedBy { get; set; }
    }
}
