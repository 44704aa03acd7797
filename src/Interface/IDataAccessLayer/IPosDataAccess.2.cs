using System.Collections.Generic;
using System.Threading.Tasks;
using BelneRa.Models;
using SPA_API.DataAccess;
using SPA_API.Models;

namespace SPA_API.Interface.IDataAccessLayer
{
    public interface IPosDataAccess
    {
        Task<List<ProductDto>> GetProduct();
        Task<List<ItemPrice>> GetProductDetails(string branch, string[] items);
        /// <summary>
        /// Returns the scheme lines together with the amount already paid.
        /// </summary>
        Task<(List<SchemeDetail>, decimal paidAmount)> GetSchemeDetailsForBill(dynamic body);

        /// <summary>
        /// dbId selects the database the proforma is written to.
        /// </summary>
        Task<FunctionResponse> SaveProforma(CheckOut checkOut, string dbId);

        Task<IEnumerable<OutletDto>> GetDivisionOutlet(List<OutletDto> branches);
    }
}
