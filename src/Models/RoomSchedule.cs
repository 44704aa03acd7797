using System;
using MongoDB.Bson.Serialization.Attributes;

namespace SPA_API.Models
{
    /// <summary>
    /// One day of the room calendar, as the GetRoomSchedules pipeline groups it.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class RoomSchedule
    {
        /// <summary>
        /// The pipeline groups by DATE, so the day is the _id.
        /// </summary>
        [BsonId]
        public DateTime DATE { get; set; }
        public SROOM[] ROOMS { get; set; }

        [BsonIgnoreExtraElements]
        public class SROOM
        {
            public string ROOMNO { get; set; }
            public string DESCRIPTION { get; set; }
            public EmployeeSchedule.SBookedTime[] BOOKEDTIMES { get; set; }
        }
    }
}
