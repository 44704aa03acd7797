/*
 * Data access contract for customer records: lookup, save, update and delete with a separate
 * CanDeleteCustomer query, mobile-number existence checks, full or paged filtered listing, and
 * gift card balance lookup.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BelneRa.Models;
using SPA_API.Models;
namespace SPA_API.Interface.IDataAccessLayer
{
    public interface ICustomerDataAccess : IDataAccess
    {
        Task<Customer> GetCustomer(string customerId);
        Task SaveCustomer(Customer customer);
        Task<int> maxPatientid();
        Task UpdateCustomer(Customer customer);
        Task DeleteCustomer(Customer customer);
        Task<bool> CanDeleteCustomer(string customerId);
        Task<bool> CheckMobileExists(string mobile);
        Task<bool> CheckMobileExists(string mobile, string customerId);
        Task<IEnumerable<Customer>> GetCustomers();
        /// <summary>
        /// Paged form; the name, mobile and member-id filters are optional and default to null.
        /// </summary>
        Task<FunctionResponse> GetCustomers(int currentPage, int maxResultCount,
            string Name = null, string Mobile = null, string MemId = null);
        Task<giftCard> getCustomerBalance(string couponId, string userId, decimal redeemAmount);
    }
}
