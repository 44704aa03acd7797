using System;
using MongoDB.Bson.Serialization.Attributes;
using SPA_API.Interface.IDataAccessLayer;

namespace SPA_API.Models
{
    [BsonIgnoreExtraElements]
    public class Employee
    {
        /// <summary>
        /// Stored as the MongoDB _id, also where an employee is embedded (EMPLOYEE._id).
        /// </summary>
        [BsonId]
        public int EMPLOYEEID { get; set; }
        public string NAME { get; set; }
        public string ADDRESS { get; set; }
        public string TELNO { get; set; }
        public string MOBILE { get; set; }
        public int SALESMANID { get; set; }
        public OutletDto branch { get; set; }
        /// <summary>
        /// Day names such as "Saturday". Empty when no day off is set, so the roster can test it
        /// without a null check.
        /// </summary>
        public string[] OFFDAY { get; set; } = Array.Empty<string>();
        public string UserId { get; set; }
    }
}
