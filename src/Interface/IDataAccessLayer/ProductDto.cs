namespace SPA_API.Interface.IDataAccessLayer
{
    public class ProductDto
    {
        /// <summary>
        /// POS item code, matched with Service.MappingCode.
        /// </summary>
        public string Id { get; set; }
        public string sku { get; set; }
        public string ItemName { get; set; }
    }
}
