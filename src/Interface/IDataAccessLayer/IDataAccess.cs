/*
 * Members shared by most data access interfaces: audit entries built from two objects, which can
 * be passed to SetUserActivityLog, plus room schedules, settings, connection string,
 * connected-user and form preference lookups.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SPA_API.DataAccess;
using SPA_API.Models;

namespace SPA_API.Interface.IDataAccessLayer
{
    public interface IDataAccess
    {
        List<SpaAudit> GetAudits(dynamic prop1, dynamic prop2, string Parent = "");

        Task SetUserActivityLog(string user, string action, string formName, string documentId, dynamic model, List<SpaAudit> audits);
        Task<IEnumerable<RoomSchedule>> GetRoomSchedules(JObject param);

        ConnectingUser GetConnectingUser(string UserId);
        Settings getSetting();

        string GetSqlConnectionString();

        Task<dynamic> getFormPreference(string id);
    }
}
