/*
 * Serves the employee endpoints for a branch. It lists employees in full or as id/name pairs,
 * adds, updates or deletes an employee from a loosely typed JSON body, finds which employees
 * linked to a service are free for an appointment slot, and returns a branch roster. Each action
 * delegates to the injected employee, service and schedule data-access interfaces and turns any
 * exception into an error response. Saves also broadcast a cache-clear command and write an
 * activity log entry, which carries field audits only for updates.
 */
using AutoMapper;
using Google.Apis.Gmail.v1.Data;
using BelneRa.Models;
using IMSExtentionLibrary;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SPA_API.Dtos;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace SPA_API.Controllers
{
    /// <summary>
    /// Every action needs an authenticated caller; the name of that caller is read from
    /// User.Identity.Name when a record is stamped and logged.
    /// </summary>
    public class EmployeeController : Controller
    {
        private readonly IEmployeeDataAccess daEmployee;
        private readonly IServiceDataAccess daService;
        private readonly IScheduleDataAccess daSchedule;
        private readonly IMapper _mapper;

        public EmployeeController(IEmployeeDataAccess daEmployee, IServiceDataAccess daService, IScheduleDataAccess daSchedule, IMapper mapper)
        {
            _mapper = mapper;
            this.daEmployee = daEmployee;
            this.daService = daService;
            this.daSchedule = daSchedule;
        }

        [HttpGet, Authorize, Route("api/getEmployeeList")]
        public async Task<IActionResult> GetEmployeeList(string BranchId)
        {
            try
            {
                var emp = await daEmployee.GetEmployees(BranchId);
                return Ok(emp);
            }
            catch (Exception ex)
            {
                // Failures return 400 with the exception message in a FunctionResponse, the error
                // shape shared by these controllers.
                return BadRequest(new FunctionResponse { status = "error", result = ex.Message });
            }
        }

        [HttpGet, Authorize, Route("api/getEmployees")]
        public async Task<IActionResult> GetEmployees(string BranchId)
        {
            try
            {
                var emp = await daEmployee.GetEmployees(BranchId);
                // Same query as GetEmployeeList, but projected through the AutoMapper profile into
                // IdNameDtos<int>, which suits lists that need only an id and a name.
                return Ok(_mapper.Map<IdNameDtos<int>[]>(emp));
            }
            catch (Exception ex)
            {
                return BadRequest(new FunctionResponse { status = "error", result = ex.Message });
            }
        }


        [HttpPost, Authorize, Route("api/SaveEmployee")]
        public async Task<IActionResult> SaveEmployee([FromBody] dynamic param)
        {
            try
            {
                List<SpaAudit> audits = null;
                // The body must be a JSON object with "data" and "mode" properties; any other
                // shape leaves input null and ends in the catch below.
                var input = param as JObject;
                var dataToken = input.GetValue("data");
                var serializerSettings = new JsonSerializerSettings();
                // JSON nulls are skipped, so those Employee properties keep their defaults instead
                // of being assigned null.
                serializerSettings.NullValueHandling = NullValueHandling.Ignore;
                // A missing "mode" property makes this line throw. Only "delete" is treated
                // specially; any other value saves or updates by id.
                string? mode = input.GetValue("mode").ToString();
                var employee = JsonConvert.DeserializeObject<Employee>(dataToken.ToString(), serializerSettings);
                var user = new ConnectingUser { user = User.Identity.Name };
                if (user == null)
                {
                    return BadRequest(new FunctionResponse { status = "error", result = "Authorization Failed" });
                }

                employee.UserId = user.user;

                if (mode == "delete")
                {
                    await daEmployee.DeleteEmployee(employee);
                }
                else
                {
                    // An id of 0 marks a new record: {"EMPLOYEEID":0} inserts, while
                    // {"EMPLOYEEID":12} updates employee 12.
                    if (employee.EMPLOYEEID == 0)
                    {
                        await daEmployee.SaveEmployee(employee);
                    }
                    else
                    {
                        // The stored row is read before the update, so that GetAudits can compare
                        // old and new values.
                        var oldvalue = await daEmployee.GetEmployee(employee.EMPLOYEEID);
                        audits = daEmployee.GetAudits(oldvalue, employee);
                        await daEmployee.UpdateEmployee(employee);
                    }

                }
                // Runs for every mode, before the activity log is written, and broadcasts a
                // clear-cache command tagged "room" to connected clients.
                EventsController.NotifyClientsAsync(new Notification<ClearCacheCommand>(NotificationType.Command, new ClearCacheCommand("clear-cache", "room")), null);


                // audits is still null for inserts and deletes, so only updates log field changes.
                await daEmployee.SetUserActivityLog(user.user, mode, "Employee Master", $"{employee.NAME}({employee.EMPLOYEEID})", employee, audits);
                return Ok(new FunctionResponse { status = "ok" });
            }
            catch (Exception ex)
            {
                // Unlike the other actions, a failed save answers 200 and reports the error only
                // in the status field.
                return Ok(new FunctionResponse { status = "error", result = ex.Message });

            }
        }

        [HttpPost, Authorize, Route("api/getAvailableEmployee")]
        public async Task<ActionResult> GetAvailableEmployees([FromBody] GetAvailableRoomsRequest request)
        {
            try
            {
                var allEmployee = await daEmployee.GetEmployees(request.branchId);
                var service = await daService.GetService(request.serviceId);
                // The join keeps only branch employees whose EMPLOYEEID appears among the
                // service's linked employee ids.
                var employees = allEmployee.Join(service.employees, x => x.EMPLOYEEID, y => y.id, (x, y) => x);

                // From and to are both the appointment date, so the schedules of a single day are
                // fetched.
                var data = JObject.FromObject(new { FDate = request.appDate, TDate = request.appDate, outletId = request.branchId });
                var schedules = await daSchedule.GetSchedules(data);
                // Each schedule may hold several service appointments; flattening them lets the
                // clash test look at each one on its own.
                var apps = schedules.SelectMany(x => x.multipleServiceList);

                // Only the time of day is used. For an appTime of 10:30 and a TIMEDURATION_MIN of
                // 60, the slot runs from 10:30 to 11:30.
                var startTime = Convert.ToDateTime(request.appTime).TimeOfDay;
                var endTime = startTime.Add(TimeSpan.FromMinutes(service.TIMEDURATION_MIN));

                // Bounds are exclusive, so an appointment ending exactly at 10:30 or starting
                // exactly at 11:30 does not clash with that slot.
                var empToReturn = employees.Where(emp => !apps.Any(appt =>
                            appt.EMPLOYEE.EMPLOYEEID == emp.EMPLOYEEID &&
                            appt.StartTime < endTime &&
                            appt.EndTime > startTime));

                // empToReturn is a deferred query, so the clash test runs when the result is
                // serialized.
                return Ok(empToReturn);
            }
            catch (Exception ex)
            {
                return BadRequest(new FunctionResponse { status = "error", result = ex.Message });
            }
        }

        [HttpGet, Authorize, Route("api/checkLogin")]
        public IActionResult checkLogin()
        {
            // Reaching this body means the bearer token passed authorization.
            return Ok(new { status = "ok", result = "valid" });
        }

        [HttpGet, Authorize, Route("api/getEmployeeRoster")]
        public async Task<IActionResult> getEmployeeRoster(string branchId, DateTime date)
        {
            try
            {
                var roster = await daEmployee.GetRoster(branchId, date);
                return Ok(roster);
            }
            catch (Exception ex)
            {
                return BadRequest(new FunctionResponse { status = "error", result = ex.Message });

            }
        }

    }
}
