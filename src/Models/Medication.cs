/*
 * Stores one medication description in MongoDB, keyed by MEDICATIONID, with a UserId.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace SPA_API.Models
{
    [BsonIgnoreExtraElements]
    public class Medication
    {
        [BsonId]
        public int MEDICATIONID { get; set; }
        public string DESCRIPTION { get; set; }
        public string UserId { get; set; }
    }
}
