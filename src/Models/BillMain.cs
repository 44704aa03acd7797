/*
 * Holds the header of a proforma bill for the POS: customer details, voucher type, branch, a GUID
 * and reference bill number, the date and time as separate fields, remarks, and the bill lines.
 */
using System;

namespace SPA_API.Models
{
    /// <summary>
    /// Body of the POS SaveTransactionWrapper request (a proforma bill).
    /// </summary>
    public class BillMain
    {
        public string customerId { get; set; }
        public string customerName { get; set; }
        public string address { get; set; }
        public string mobileNo { get; set; }
        public string voucherType { get; set; }
        public DateTime transactionDate { get; set; }
        public string branchCode { get; set; }
        public string guid { get; set; }
        public string referenceBillNo { get; set; }
        public string transactionTime { get; set; }
        public string remarks { get; set; }
        /// <summary>
        /// Each element is one BillProd line of this bill.
        /// </summary>
        public BillProd[] items { get; set; }
    }
}
