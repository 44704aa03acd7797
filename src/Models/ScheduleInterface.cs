using System;
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;
using SPA_API.Interface.IDataAccessLayer;

namespace SPA_API.Models
{
    /// <summary>
    /// One appointment of the Schedule collection, with one line per booked service. A class
    /// despite its name.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class ScheduleInterface
    {
        [BsonId]
        public int ScheduleId { get; set; }
        /// <summary>
        /// Booking key sent by the client; also keys the temporary holds of this booking.
        /// </summary>
        public string GUID { get; set; }
        public Customer CUSTOMER { get; set; }
        public DateTime DATE { get; set; }
        public DateTime ENTRYDATE { get; set; }
        public string UserId { get; set; }
        public OutletDto branch { get; set; }
        public List<ScheduleDetails> multipleServiceList { get; set; }
        /// <summary>
        /// 0 until check-in, which sets 1; check-out sets 3.
        /// </summary>
        public int STATUS { get; set; }
        public int checkInId { get; set; }
        /// <summary>
        /// Filled from the activity log when one schedule is read; never stored.
        /// </summary>
        [BsonIgnore]
        public string checkInTime { get; set; }
        /// <summary>
        /// KOT id of the POS bill; 0 when not billed.
        /// </summary>
        public int KOTID { get; set; }
        /// <summary>
        /// 1 asks the save to post the bill to the POS.
        /// </summary>
        public int billableSchedule { get; set; }
        public bool OverrideHoliday { get; set; }
    }
}
