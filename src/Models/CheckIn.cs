/*
 * Stores one check-in in MongoDB, keyed by checkInId, with the customer, outlet and checked-in
 * service lines embedded, plus user, date, time and a checked-out flag.
 */
using System;
using MongoDB.Bson.Serialization.Attributes;
using SPA_API.Dtos;
using SPA_API.Interface.IDataAccessLayer;

namespace SPA_API.Models
{
    /// <summary>
    /// Stored fields with no matching property are skipped on load instead of making
    /// deserialization fail.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class CheckIn
    {
        [BsonId]
        public int checkInId { get; set; }
        public Customer CUSTOMER { get; set; }
        public OutletDto branch { get; set; }
        public CheckInDetailDto[] Services { get; set; }
        public string userId { get; set; }
        public DateTime date { get; set; }
        public string time { get; set; }
        public bool isCheckedOut { get; set; }
    }
}
