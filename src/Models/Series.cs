using MongoDB.Bson.Serialization.Attributes;

namespace SPA_API.Models
{
    /// <summary>
    /// A package of a number of sessions of one service, sold as one POS item.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class Series
    {
        /// <summary>
        /// POS item code of the package, stored as the MongoDB _id (also series._id in a sale).
        /// </summary>
        [BsonId]
        public string MappingCode { get; set; }
        public string SeriesName { get; set; }
        public int ServiceId { get; set; }
        public int ServiceCount { get; set; }
        /// <summary>
        /// Days from the sale date during which the package can be used.
        /// </summary>
        public int ValidityPeriod { get; set; }
        public string UserId { get; set; }
    }
}
