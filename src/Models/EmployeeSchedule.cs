using System;
using MongoDB.Bson.Serialization.Attributes;
using SPA_API.Interface.IDataAccessLayer;

namespace SPA_API.Models
{
    /// <summary>
    /// One day of the employee calendar, as the GetEmpSchedules pipeline groups it.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class EmployeeSchedule
    {
        /// <summary>
        /// The pipeline groups by DATE, so the day is the _id.
        /// </summary>
        [BsonId]
        public DateTime DATE { get; set; }
        public SEmployee[] EMPLOYEES { get; set; }

        [BsonIgnoreExtraElements]
        public class SEmployee
        {
            public int EMPLOYEEID { get; set; }
            public string EMPLOYEENAME { get; set; }
            public OutletDto branch { get; set; }
            public SBookedTime[] BOOKEDTIMES { get; set; }
        }

        /// <summary>
        /// One booked service line, as the employee and room calendar pipelines project it; each
        /// view fills the fields it projects.
        /// </summary>
        [BsonIgnoreExtraElements]
        public class SBookedTime
        {
            public int SCHEDULEID { get; set; }
            public string ROOM { get; set; }
            public string EMPLOYEE { get; set; }
            public string SERVICE { get; set; }
            public string CUSTOMER { get; set; }
            public string customerId { get; set; }
            public string MOBILE { get; set; }
            /// <summary>
            /// HH, MM and AMPM are STARTTIME split up by the pipeline for sorting.
            /// </summary>
            public string HH { get; set; }
            public string MM { get; set; }
            public string AMPM { get; set; }
            public string STARTTIME { get; set; }
            public string ENDTIME { get; set; }
            public int EMPLOYEE_BOOKED_BYCUSTOMER { get; set; }
            public string TYPE { get; set; }
            public int STATUS { get; set; }
            public int checkInId { get; set; }
            /// <summary>
            /// Set from STARTTIME after the read, with today's date.
            /// </summary>
            public DateTime STARTDATETIME { get; set; }
            /// <summary>
            /// Time of day of STARTTIME, e.g. "09:30AM" gives 09:30. Empty or unreadable text gives
            /// 00:00.
            /// </summary>
            [BsonIgnore]
            public TimeSpan StartTime => DateTime.TryParse(STARTTIME, out var time) ? time.TimeOfDay : TimeSpan.Zero;
            /// <summary>
            /// Length of the booking in minutes, from STARTTIME to ENDTIME: "10:00 AM" to
            /// "11:30 AM" gives 90. The pipelines carry no duration, so it is worked out here. It
            /// is 0 when either time is unreadable or ENDTIME is not after STARTTIME.
            /// </summary>
            [BsonIgnore]
            public double TIMEDURATION_IN_MIN
            {
                get
                {
                    if (!DateTime.TryParse(STARTTIME, out var start) || !DateTime.TryParse(ENDTIME, out var end))
                        return 0;
                    var minutes = (end.TimeOfDay - start.TimeOfDay).TotalMinutes;
                    return minutes > 0 ? minutes : 0;
                }
            }
        }
    }
}
