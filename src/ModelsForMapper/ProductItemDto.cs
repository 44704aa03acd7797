namespace SPA_API.ModelsForMapper
{
    /// <summary>
    /// An item as the POS getServiceItemList sends it.
    /// </summary>
    public class ProductItemDto
    {
        public string MCODE { get; set; }
        public string MENUCODE { get; set; }
        public string DESCA { get; set; }
    }
}
