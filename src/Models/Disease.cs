/*
 * Stores one disease description in MongoDB, keyed by DISEASEID, with a UserId.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace SPA_API.Models
{
    [BsonIgnoreExtraElements]
    public class Disease
    {
        [BsonId]
        public int DISEASEID { get; set; }
        public string DESCRIPTION { get; set; }
        public string UserId { get; set; }
    }
}
