using System;
using SPA_API.Models;

namespace SPA_API.DataAccess
{
    public class Settings: Setting
    {
        public Object _id { get; set; }
        public string DataSource { get; set; }
        public string InitialCatalog { get; set; }
        public string Password { get; set; }
        public string UserId { get; set; }
        public string Division { get; set; }
        public string User { get; set; }
        public string Terminal { get; set; }
        public string Warehouse { get; set; }
        public string SMSFrom { get; set; }
        public string SMSTemplate { get; set; }
        /// <summary>
        /// Scheme and host of the SMS gateway; empty means the gateway's public address.
        /// </summary>
        public string SMSUrl { get; set; }
        /// <summary>
        /// SMTP server and port the treatment e-mail goes through; empty means the mailbox's own.
        /// </summary>
        public string SMTPServer { get; set; }
        public int? SMTPPort { get; set; }
        public string OpenTime { get; set; }
        public string CloseTime { get; set; }
        /// <summary>
        /// Parses the stored text on every read, so a null or unparsable OpenTime throws here; only
        /// the time of day is kept, e.g. "09:30" gives 09:30:00.
        /// </summary>
        public TimeSpan openTime { get { return DateTime.Parse(OpenTime).TimeOfDay; } }
        /// <summary>
        /// Same rule as openTime, applied to CloseTime.
        /// </summary>
        public TimeSpan closeTime { get { return DateTime.Parse(CloseTime).TimeOfDay; } }
    }
}
