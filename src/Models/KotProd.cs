namespace SPA_API.Models
{
    /// <summary>
    /// Parameters of one RMD_KOTPROD row in the POS database.
    /// </summary>
    public class KotProd
    {
        public int KOTID { get; set; }
        public string TABLENO { get; set; }
        public string MCODE { get; set; }
        public string UNIT { get; set; }
        public double Quantity { get; set; }
        public double RealQty { get; set; }
        public double RATE { get; set; }
        public double AMOUNT { get; set; }
        public double VAT { get; set; }
        public int SNO { get; set; }
        public string DIVISION { get; set; }
        public double NAMNT { get; set; }
        public string WAITERNAME { get; set; }
        public string KOTTIME { get; set; }
        public string DISPATCHTIME { get; set; }
        /// <summary>
        /// Bound by the series-sale insert and never set, so it goes in as 0.
        /// </summary>
        public int REFSNO { get; set; }
    }
}
