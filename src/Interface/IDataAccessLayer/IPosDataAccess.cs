/*
 * Declares the POS operations that PosDataAccess implements, from login and catalogue reads to
 * bill saving and branch sync. The two dynamic parameters match the class's object parameters,
 * since dynamic is object at the type level.
 */
using BelneRa.Models;
using SPA_API.DataAccess;
using SPA_API.Helper;
using SPA_API.Models;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace SPA_API.Interface.IDataAccessLayer
{
    public interface IPosDataAccess
    {
        Task<string> GetWebPosLogin(PosClients client, bool resetCache=false);
        Task<List<ProductDto>> GetProduct();
        Task<List<ItemPrice>> GetProductDetails(string branch,string[] items);
        Task<(List<SchemeDetail>, decimal)> GetSchemeDetailsForBill(dynamic body);
        Task<FunctionResponse> SaveProforma(CheckOut checkOut,string dbId);
        Task<IEnumerable<OutletDto>> GetDivisionOutlet(List<OutletDto> existingBranches);
        Task<HttpResponseMessage> PosRequest(HttpMethod method, string baseUrl, PosClients client, string endPoint, dynamic body = null, string token = "");

    }
}
