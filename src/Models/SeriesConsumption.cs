using System;
using MongoDB.Bson.Serialization.Attributes;

namespace SPA_API.Models
{
    /// <summary>
    /// One session of a package used by a billed appointment.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class SeriesConsumption
    {
        /// <summary>
        /// Voucher number (VCHRNO) of the stock settlement that used the session.
        /// </summary>
        public string TranId { get; set; }
        public DateTime TrnDate { get; set; }
        public string Employee { get; set; }
        public string Service { get; set; }
        public string Room { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
    }
}
