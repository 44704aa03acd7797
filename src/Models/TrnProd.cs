namespace SPA_API.Models
{
    /// <summary>
    /// Parameters of one INVPROD row in the POS database.
    /// </summary>
    public class TrnProd
    {
        public string VCHRNO { get; set; }
        public string DIVISION { get; set; }
        public string PhiscalID { get; set; }
        /// <summary>
        /// Bill reference of the package sale whose session this line uses.
        /// </summary>
        public string CHALANNO { get; set; }
        public string MCODE { get; set; }
        public string Unit { get; set; }
        public decimal Quantity { get; set; }
        public decimal RealQty { get; set; }
        public decimal AltQty { get; set; }
        public decimal Rate { get; set; }
        public decimal REALRATE { get; set; }
        public decimal ALTRATE { get; set; }
        public decimal NCRATE { get; set; }
        public decimal PRATE { get; set; }
        public decimal CRATE { get; set; }
        public string ITEMDESC { get; set; }
        public string Warehouse { get; set; }
        public string REMARKS { get; set; }
        public decimal Amount { get; set; }
        public decimal TAXABLE { get; set; }
        public decimal VAT { get; set; }
        public decimal NETAMOUNT { get; set; }
        /// <summary>
        /// SNO and NONTAXABLE are bound by the insert and never set, so they go in as 0.
        /// </summary>
        public int SNO { get; set; }
        public decimal NONTAXABLE { get; set; }
    }
}
