using System;
using MongoDB.Bson.Serialization.Attributes;

namespace SPA_API.Models
{
    /// <summary>
    /// A temporary hold on a slot (TempSchedule) while a booking is being made. Holds older than
    /// ten minutes are removed by their _id.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class TempScheduleDetails : ScheduleDetails
    {
        /// <summary>
        /// The time the hold was made, stored as the MongoDB _id.
        /// </summary>
        [BsonId]
        public DateTime TrnDate { get; set; }
        public string GUID { get; set; }
        public string serviceGuid { get; set; }
    }
}
