/*
 * Holiday data access: single and list lookups, save, update and delete of holiday records.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SPA_API.Models;

namespace SPA_API.Interface.IDataAccessLayer
{
    public interface IHolidayDataAccess : IDataAccess
    {
        Task<Holiday> GetHoliday(int HolidayId);
        Task<IEnumerable<Holiday>> GetHolidayList();
        Task SaveHoliday(Holiday e);
        Task UpdateHoliday(Holiday e);
        Task DeleteHoliday(Holiday e);
        /// <summary>
        /// Checks an employee against holidays for a date and start and end time strings, returning
        /// a status flag and a reason.
        /// </summary>
        Task<(bool status, string reason)> CheckEmployeeHoliday(int EmpId, System.DateTime AppDate, string StartTime, string EndTime);
    }
}
