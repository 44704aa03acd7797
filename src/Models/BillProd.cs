/*
 * Carries one bill line: item code, unit, quantity, rate, a per-line discount and the item name.
 */
namespace SPA_API.Models
{
    /// <summary>
    /// One line of a BillMain.
    /// </summary>
    public class BillProd
    {
        public string MCODE { get; set; }
        public string UNIT { get; set; }
        public decimal Quantity { get; set; }
        public decimal RATE { get; set; }
        public decimal INDDISCOUNT { get; set; }
        public string itemName { get; set; }
    }
}
