/*
 * An address holding only a street, nested in CustomerL as add.
 */
namespace SPA_API.ModelsForMapper
{
    public class addredd_detail
    {
        public string street { get; set; }
    }
}
