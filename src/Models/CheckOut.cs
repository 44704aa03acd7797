using System;
using MongoDB.Bson.Serialization.Attributes;
using SPA_API.Dtos;
using SPA_API.Interface.IDataAccessLayer;

namespace SPA_API.Models
{
    /// <summary>
    /// Mapped from CheckIn member by member. It does not derive from CheckIn because its _id is
    /// checkOutId while checkInId is an ordinary field here.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class CheckOut
    {
        [BsonId]
        public int checkOutId { get; set; }
        public int checkInId { get; set; }
        public Customer CUSTOMER { get; set; }
        public OutletDto branch { get; set; }
        public CheckOutDetailDto[] Services { get; set; }
        public string userId { get; set; }
        public DateTime date { get; set; }
        public string time { get; set; }
        /// <summary>
        /// Gift-card amount the POS applied to this bill.
        /// </summary>
        public decimal balanceUtilized { get; set; }
        /// <summary>
        /// Number of the proforma bill saved in the POS.
        /// </summary>
        public string proformaNo { get; set; }
    }
}
