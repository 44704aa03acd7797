using System;
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;

namespace SPA_API.Models
{
    [BsonIgnoreExtraElements]
    public class SeriesSales
    {
        /// <summary>
        /// KOT id of the sale in the POS, stored as the MongoDB _id.
        /// </summary>
        [BsonId]
        public int TranId { get; set; }
        public DateTime TrnDate { get; set; }
        public Customer customer { get; set; }
        public Series series { get; set; }
        public Employee salesman { get; set; }
        public Employee employee { get; set; }
        public string UserId { get; set; }
        /// <summary>
        /// True once the POS has billed the sale; ActivationRefNo is the bill reference.
        /// </summary>
        public bool Activated { get; set; }
        public string ActivationRefNo { get; set; }
        public bool Cancelled { get; set; }
        /// <summary>
        /// Sessions used so far, out of series.ServiceCount.
        /// </summary>
        public int Consumed { get; set; }
        public List<SeriesConsumption> ConsumedInfo { get; set; }
    }
}
