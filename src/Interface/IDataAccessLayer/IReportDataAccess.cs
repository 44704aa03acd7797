/*
 * Report queries, each taking a JSON token of parameters and returning rows typed as dynamic;
 * unlike most data access interfaces this one does not extend IDataAccess. Activity log entries
 * can be listed, then one opened in detail by its int id, and GetForms lists form names.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SPA_API.Models;

namespace SPA_API.Interface.IDataAccessLayer
{
    public interface IReportDataAccess
    {
        Task<IEnumerable<dynamic>> GetCustomerReport(JToken rparam);
        Task<IEnumerable<dynamic>> GetEmployeeReport(JToken rparam);
        Task<IEnumerable<dynamic>> GetRoomReport(JToken rparam);
        Task<IEnumerable<dynamic>> GetServiceReport(JToken rparam);
        Task<IEnumerable<dynamic>> GetSeriesConsumeReport(JToken rparam);
        Task<IEnumerable<dynamic>> GetMessageReport(JToken rparam);
        Task<IEnumerable<dynamic>> GetFollowUpReport(JToken rparam);
        Task<IEnumerable<dynamic>> GetActivityLog(JToken rparam);
        Task<UserActivityLog> GetActivityLogDetail(int logId);
        Task<string[]> GetForms();
    }
}
