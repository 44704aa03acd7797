using System;
using MongoDB.Bson.Serialization.Attributes;

namespace SPA_API.Models
{
    /// <summary>
    /// One SMS sent, or tried, to a customer.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class Messages
    {
        [BsonId]
        public int id { get; set; }
        public string messageSend { get; set; }
        public string mobile { get; set; }
        public string customerName { get; set; }
        /// <summary>
        /// What the message was for ("new", "update", "reminder") or "failed".
        /// </summary>
        public string status { get; set; }
        public DateTime date { get; set; }
    }
}
