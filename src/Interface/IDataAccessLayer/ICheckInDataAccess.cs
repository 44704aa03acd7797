/*
 * Data access contract for check-ins and check-outs: check-ins are listed per branch, found by
 * customer or id, and maintained; GetDataForCheckOut takes a check-in id, unlike GetCheckOut,
 * which takes a check-out id.
 */
using System.Threading.Tasks;
using SPA_API.Models;

namespace SPA_API.Interface.IDataAccessLayer
{
    public interface ICheckInDataAccess : IDataAccess
    {
        Task<CheckIn[]> GetAllCheckIns(string branchId);
        Task<CheckIn> GetCustomerCheckIn(string customerId);
        Task<CheckIn> GetCheckIn(int checkInId);
        Task SaveCheckIn(CheckIn checkIn);
        Task UpdateCheckIn(CheckIn checkIn);
        Task DeleteCheckIn(CheckIn checkIn);
        Task<CheckOut> GetDataForCheckOut(int checkInId);
        Task<CheckOut> GetCheckOut(int checkOutId);
        Task SaveCheckOut(CheckOut checkOut);
        Task UpdateCheckOut(CheckOut checkOut);
        Task DeleteCheckOut(CheckOut checkOut);

    }
}
