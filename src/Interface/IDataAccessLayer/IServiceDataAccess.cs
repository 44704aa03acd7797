/*
 * Declares the data operations for services: fetching one by id, listing a branch's services
 * either whole or one page at a time with an optional name filter, listing items, and saving,
 * updating or deleting.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SPA_API.Dtos;
using SPA_API.Models;

namespace SPA_API.Interface.IDataAccessLayer
{
    public interface IServiceDataAccess : IDataAccess
    {
        Task<Service> GetService(int serviceId);
        Task<IEnumerable<Service>> GetServices(string BranchId);
        Task<PagedResult<Service>> GetServices(string branchId, int currentPage, int maxResultCount, string Name = null);
        Task<IEnumerable<object>> GetItems(string PType = "10");
        void SaveService(Service s);
        void UpdateService(Service s);
        void DeleteService(Service s);
    }
}
