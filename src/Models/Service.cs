using System;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using Newtonsoft.Json;
using SPA_API.Dtos;
using SPA_API.Interface.IDataAccessLayer;

namespace SPA_API.Models
{
    public class Service
    {
        /// <summary>
        /// Stored as the MongoDB _id, also where a service is embedded (SERVICE._id).
        /// </summary>
        [BsonId]
        public int SERVICEID { get; set; }
        public string DESCRIPTION { get; set; }
        /// <summary>
        /// Item code of the service in the POS database.
        /// </summary>
        public string MappingCode { get; set; }
        public int TIMEDURATION_MIN { get; set; }
        /// <summary>
        /// TIMEDURATION_MIN as a TimeSpan, e.g. 90 gives 01:30. Never stored.
        /// </summary>
        [BsonIgnore]
        public TimeSpan Duration => TimeSpan.FromMinutes(TIMEDURATION_MIN);
        public decimal RATE { get; set; }
        public bool SkipTimeValidation { get; set; }
        public bool SkipTimeValidationSS { get; set; }
        public bool SkipTimeValidationRoom { get; set; }
        public bool SkipTimeValidationRoomSS { get; set; }
        public bool SkipTimeValidationCustomer { get; set; }
        public OutletDto[] branches { get; set; }
        public IdNameDtos<int>[] employees { get; set; }
        public IdNameDtos<string>[] rooms { get; set; }
        public string UserId { get; set; }
        /// <summary>
        /// Stored fields with no matching property are kept here on load and written back on save.
        /// Kept out of JSON, which cannot write a BsonDocument.
        /// </summary>
        [JsonIgnore]
        [BsonExtraElements]
        public BsonDocument ExtraElements { get; set; }
    }
}
