using System;

namespace SPA_API.Models
{
    public class CheckHoliday
    {
        /// <summary>
        /// EMPLOYEEID of the employee to check.
        /// </summary>
        public int Employee { get; set; }
        public DateTime DATE { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
    }
}
