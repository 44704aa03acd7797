/*
 * Stores one prescription text (DESCA) in MongoDB, keyed by id, with a UserId.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace SPA_API.Models
{
    [BsonIgnoreExtraElements]
    public class Prescription
    {
        [BsonId]
        public int id { get; set; }
        public string DESCA { get; set; }
        public string UserId { get; set; }
    }
}
