using System;
using MongoDB.Bson.Serialization.Attributes;

namespace SPA_API.Models
{
    [BsonIgnoreExtraElements]
    public class Holiday
    {
        [BsonId]
        public int HOLIDAYID { get; set; }
        public string DESCRIPTION { get; set; }
        public DateTime BEGINDATE { get; set; }
        public DateTime ENDDATE { get; set; }
        /// <summary>
        /// Clock times such as "10:00 AM"; empty means the whole day.
        /// </summary>
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        /// <summary>
        /// Employees the holiday applies to; null means everyone.
        /// </summary>
        public int[] EmployeeList { get; set; }
        public string UserId { get; set; }
    }
}
