using System;
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;

namespace SPA_API.Models
{
    [BsonIgnoreExtraElements]
    public class UserActivityLog
    {
        [BsonId]
        public int logId { get; set; }
        public string user { get; set; }
        public string formName { get; set; }
        public string activity { get; set; }
        public string documentId { get; set; }
        public DateTime date { get; set; }
        /// <summary>
        /// Time of day as text, e.g. "14:05:09.1234567".
        /// </summary>
        public string time { get; set; }
        /// <summary>
        /// The whole record removed by a delete; null for other actions.
        /// </summary>
        public object model { get; set; }
        /// <summary>
        /// The changed fields of an edit; null for other actions.
        /// </summary>
        public List<SpaAudit> audits { get; set; }
    }
}
