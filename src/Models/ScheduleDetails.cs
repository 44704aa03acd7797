using System;
using MongoDB.Bson.Serialization.Attributes;

namespace SPA_API.Models
{
    /// <summary>
    /// One booked service of a schedule (multipleServiceList), and the shape the time-clash
    /// queries read back ({DATE, STARTTIME, ENDTIME}).
    /// </summary>
    [BsonIgnoreExtraElements]
    public class ScheduleDetails
    {
        public Service SERVICE { get; set; }
        public Employee EMPLOYEE { get; set; }
        public Room ROOM { get; set; }
        /// <summary>
        /// Clock time as text, e.g. "10:30 AM" or "14:30".
        /// </summary>
        public string STARTTIME { get; set; }
        public string ENDTIME { get; set; }
        /// <summary>
        /// Time of day of STARTTIME: "10:30 AM" gives 10:30, "14:30" gives 14:30. Empty or
        /// unreadable text gives 00:00. Never stored.
        /// </summary>
        [BsonIgnore]
        public TimeSpan StartTime => DateTime.TryParse(STARTTIME, out var time) ? time.TimeOfDay : TimeSpan.Zero;
        /// <summary>
        /// Same rule as StartTime, applied to ENDTIME.
        /// </summary>
        [BsonIgnore]
        public TimeSpan EndTime => DateTime.TryParse(ENDTIME, out var time) ? time.TimeOfDay : TimeSpan.Zero;
        public decimal RATE { get; set; }
        /// <summary>
        /// Read by the reports and the calendar: 0 when the customer did not ask for this
        /// employee.
        /// </summary>
        public int EMPLOYEE_BOOKED_BYCUSTOMER { get; set; }
        /// <summary>
        /// Kind of booking line as the client sends it; passed on to the calendar views.
        /// </summary>
        public string TYPE { get; set; }
        public string CUSTOMERID { get; set; }
        public int SNO { get; set; }
        public DateTime DATE { get; set; }
        public bool isAddOn { get; set; }
        public int scheduleId { get; set; }
    }
}
