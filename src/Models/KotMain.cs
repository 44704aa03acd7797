using System;
using System.Collections.Generic;

namespace SPA_API.Models
{
    /// <summary>
    /// Parameters of one RMD_KOTMAIN row (a kitchen order ticket) in the POS database.
    /// </summary>
    public class KotMain
    {
        public int KOTID { get; set; }
        public string TABLENO { get; set; }
        public DateTime TRNDATE { get; set; }
        public string BSDATE { get; set; }
        public string TRNTIME { get; set; }
        public double TOTAMNT { get; set; }
        public double VATAMNT { get; set; }
        public double NETAMNT { get; set; }
        public string TRNUSER { get; set; }
        public string DIVISION { get; set; }
        public string BILLTO { get; set; }
        public string BILLTOADD { get; set; }
        public string BILLTOVAT { get; set; }
        public string MEMID { get; set; }
        /// <summary>
        /// The RMD_KOTPROD lines, starting empty.
        /// </summary>
        public List<KotProd> KotProdList { get; set; } = new();
    }
}
