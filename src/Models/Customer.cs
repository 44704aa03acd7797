/*
 * Stores a customer record in MongoDB, keyed by CUSID and embedded whole wherever a customer is
 * referenced. Contact, identity, emergency-contact, membership and medical-history fields sit
 * beside it.
 */
using System;
using MongoDB.Bson.Serialization.Attributes;

namespace SPA_API.Models
{
    /// <summary>
    /// Stored fields with no matching property are skipped on load, so a document carrying extra
    /// fields still reads.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class Customer
    {
        /// <summary>
        /// Stored as the MongoDB _id, also where a customer is embedded (CUSTOMER._id,
        /// Patient._id, customer._id).
        /// </summary>
        [BsonId]
        public string CUSID { get; set; }
        public string NAME { get; set; }
        public string ADDRESS { get; set; }
        public string TELNO { get; set; }
        public string MOBILE { get; set; }
        public string IMOBILE { get; set; }
        public string EMAIL { get; set; }
        public string BARCODE { get; set; }
        /// <summary>
        /// DateTime.MinValue means not known.
        /// </summary>
        public DateTime DOB { get; set; }
        public string MSTATUS { get; set; }
        public string GENDER { get; set; }
        public string OCCUPATION { get; set; }
        public string ORGANIZATION { get; set; }
        public string EMERGENCYCONTACTNAME { get; set; }
        public string EMERGENCYCONTACTNO { get; set; }
        public string RELATION { get; set; }
        /// <summary>
        /// Like DOB, REGDATE cannot be null; when never set it holds DateTime.MinValue.
        /// </summary>
        public DateTime REGDATE { get; set; }
        public string PHOTO { get; set; }
        public string UserId { get; set; }
        public string PANNO { get; set; }
        public string PATIENT_ID { get; set; }
        /// <summary>
        /// Age and Patient_Weight are plain text, so no range or unit check applies to them here.
        /// </summary>
        public string Age { get; set; }
        public string Patient_Weight { get; set; }
        public string Membership { get; set; }
        public string couponNo { get; set; }
        public string MedicalHistory { get; set; }
    }
}
