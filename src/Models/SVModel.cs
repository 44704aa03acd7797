using System;

namespace SPA_API.Models
{
    /// <summary>
    /// One service line to check for time clashes before it is held or saved.
    /// </summary>
    public class SVModel
    {
        public string CustomerId { get; set; }
        public int EmployeeId { get; set; }
        public Service Service { get; set; }
        public string RoomNo { get; set; }
        public DateTime Date { get; set; }
        public string STARTTIME { get; set; }
        public string ENDTIME { get; set; }
        /// <summary>
        /// Time of day of STARTTIME, e.g. "10:30 AM" gives 10:30. Empty or unreadable text gives
        /// 00:00.
        /// </summary>
        public TimeSpan StartTime => DateTime.TryParse(STARTTIME, out var time) ? time.TimeOfDay : TimeSpan.Zero;
        /// <summary>
        /// Same rule as StartTime, applied to ENDTIME.
        /// </summary>
        public TimeSpan EndTime => DateTime.TryParse(ENDTIME, out var time) ? time.TimeOfDay : TimeSpan.Zero;
        /// <summary>
        /// 0 for a new schedule; otherwise that schedule is left out of the clash check.
        /// </summary>
        public int ScheduleId { get; set; }
        public string serviceGuid { get; set; }
        public string GUID { get; set; }
        public int SNO { get; set; }
    }
}
