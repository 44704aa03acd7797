using System;
using System.Collections.Generic;

namespace SPA_API.Models
{
    /// <summary>
    /// Parameters of one INVMAIN row (a stock settlement voucher) in the POS database.
    /// </summary>
    public class TrnMain
    {
        public string VCHRNO { get; set; }
        public string DIVISION { get; set; }
        public DateTime TRNDATE { get; set; }
        public string BSDATE { get; set; }
        public string BS_DATE { get; set; }
        public string TRNTIME { get; set; }
        public string TRNUSER { get; set; }
        public string TERMINAL { get; set; }
        public DateTime TRN_DATE { get; set; }
        public DateTime EDATE { get; set; }
        public string TRNMODE { get; set; }
        public string PhiscalID { get; set; }
        public decimal TOTAMNT { get; set; }
        public decimal VATAMNT { get; set; }
        public decimal NETAMNT { get; set; }
        public decimal TAXABLE { get; set; }
        /// <summary>
        /// NONTAXABLE and VNUM are bound by the insert and never set, so they go in as 0 and
        /// NULL.
        /// </summary>
        public decimal NONTAXABLE { get; set; }
        public string VNUM { get; set; }
        /// <summary>
        /// The INVPROD lines, starting empty.
        /// </summary>
        public List<TrnProd> ProdList { get; set; } = new();
    }
}
