/*
 * Declares the schedule data-access contract, an extension of IDataAccess. It covers appointment
 * queries and saves, temporary slot holds, treatments, billing, free-time lookups, follow-ups and
 * SMS or e-mail support. Almost every member returns a Task; SaveMessageLog and GetEmailSetting
 * are synchronous. Filter queries take a loose JObject, so callers and implementations must agree
 * on its key names.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BelneRa.Models;
using Newtonsoft.Json.Linq;
using SPA_API.DataAccess;
using SPA_API.Models;

namespace SPA_API.Interface.IDataAccessLayer
{
    /// <summary>
    /// The `new` SetUserActivityLog inside hides the IDataAccess member of that name, with model
    /// and audits defaulting to null. A call made through an IDataAccess-typed reference binds to
    /// the base member, not to this one.
    /// </summary>
    public interface IScheduleDataAccess : IDataAccess
    {
        /// <summary>
        /// The model and its audits may be left out.
        /// </summary>
        new Task SetUserActivityLog(string user, string action, string formName, string documentId, dynamic model = null, List<SpaAudit> audits = null);
        /// <summary>
        /// GetSchedules and GetEmpSchedules read their filters from the JObject rather than from
        /// typed parameters.
        /// </summary>
        Task<IEnumerable<ScheduleInterface>> GetSchedules(JObject param);
        Task<IEnumerable<EmployeeSchedule>> GetEmpSchedules(JObject param);
        Task<ScheduleInterface> GetSchedule(int ScheduleId);
        Task<IEnumerable<ScheduleInterface>> GetUpcomingSchedules(string customerId);
        Task SaveSchedule(ScheduleInterface e);
        Task UpdateSchedule(ScheduleInterface e);
        Task DeleteSchedule(ScheduleInterface e);
        Task<bool> CheckGuid(string guid);
        /// <summary>
        /// DeleteTempSchedule, RemoveExpiredTempSchedule and SaveTempSchedule work on
        /// TempScheduleDetails holds, which are kept apart from saved ScheduleInterface records.
        /// </summary>
        Task DeleteTempSchedule(TempScheduleDetails p);
        Task RemoveExpiredTempSchedule();
        Task SaveTempSchedule(TempScheduleDetails t);
        /// <summary>
        /// Gives its outcome as a string rather than a bool.
        /// </summary>
        Task<string> ValidateScheduleTime(SVModel schedule);
        Task<object> getTimeSlotForAppointment(string branchId, string customerId, int serviceId, int empId, string roomNo, DateTime appointmentDate);
        Task<List<FreeTimeBlock>> GetFreeTimes(string branchId, int serviceId, DateTime appointmentDate);
        Task<string> CancelBill(ScheduleInterface schedule);
        Task<string> SaveBillingInfo(ScheduleInterface schedule);
        Task<object> CheckSeries(string CustomerId, int ServiceId);
        Task<IEnumerable<object>> GetCustomerSchedules(JObject param);
        Task SaveTreatment(Treatment e);
        Task UpdateTreatment(Treatment e);
        Task DeleteTreatment(Treatment e);
        Task<bool> checkTreatment(int scheduleId);
        Task<Treatment> GetTreatment(int DocumentId);
        /// <summary>
        /// Overload for a paged, filtered treatment listing by page, page size, mobile, patient,
        /// healer and date. The int-only overload above fetches a single treatment by document id.
        /// </summary>
        Task<FunctionResponse> GetTreatment(int currentPage, int maxResultCount, string Mobile, string Patient, string Healer, DateTime date);
        Task<IEnumerable<Treatment>> GetTreatments(DateTime date);
        Task<Treatment> GetTreatmentByScheduleId(int ScheduleId);
        Task<FunctionResponse> getPatientTreatmentHistory(string id, int currentPage, int maxResultCount);
        Task<IEnumerable<object>> GetFollowUpList(DateTime TreatmentDate);
        Task<IList<ScheduleInterface>> GetSendSmsList(DateTime nextDate);
        void SaveMessageLog(Messages tm);
        /// <summary>
        /// Returns dynamic, so the shape of the setting is checked only at run time by whoever
        /// reads it.
        /// </summary>
        dynamic GetEmailSetting();
    }
}
