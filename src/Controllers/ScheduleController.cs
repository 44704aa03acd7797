/*
 * Exposes the scheduling HTTP API: appointment lookup, slot search, temporary slot holds, booking
 * and editing, billing cancellation, treatment records with uploaded documents, and SMS and email
 * notices. Almost all persistence and rule checks are delegated to the injected schedule, customer
 * and holiday data-access objects; the controller parses JSON, chains those calls in order, and
 * maps exceptions to a 400 response carrying a FunctionResponse with status "error". A booking
 * normally runs GetGuid, then ValidateSchedule (which places a temporary hold keyed by that GUID),
 * then SaveSchedule (which releases the hold, re-validates and saves). SaveAppointment builds the
 * same payload from flat fields and goes through SaveSchedule. SaveSchedule and OneDayBeforeSms
 * fill the SMS template from settings and send through sendSMS, while emails go out through the
 * Gmail API or a MailKit SMTP client.
 */
using AutoMapper;
using IMSExtentionLibrary;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using BelneRa.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using SPA_API.DataAccess;
using SPA_API.Dtos;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static SPA_API.Startup;
using MimeKit;
using MailKit.Net.Smtp;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SPA_API.Controllers
{
    /// <summary>
    /// Every action wraps its work in try/catch, so a missing JSON key, a failed cast or a
    /// data-layer exception becomes a 400 response with the exception message rather than an
    /// unhandled error.
    /// </summary>
    public class ScheduleController : Controller
    {
        /// <summary>
        /// The logger is created from the factory for this controller type and is used only to
        /// record outgoing SMS sends.
        /// </summary>
        private readonly ILogger _logger;
        IScheduleDataAccess daSchedule;
        /// <summary>
        /// Not injected directly: the constructor picks it per request from the resolver, so it can
        /// be a different implementation for each caller.
        /// </summary>
        private ICustomerDataAccess daCustomer;
        private IHolidayDataAccess daHoliday;
        readonly IMapper _mapper;
        /// <summary>
        /// Direct data access used for the service catalogue, SMS settings, SMTP settings and the
        /// notification push, separate from daSchedule.
        /// </summary>
        DAccess _dAccess;
        /// <summary>
        /// Provides WebRootPath, which is the root folder for saved treatment documents.
        /// </summary>
        IWebHostEnvironment env;
        /// <summary>
        /// Indented Newtonsoft settings; in the shown code they are only used to serialise the
        /// SaveTreatment success response.
        /// </summary>
        JsonSerializerSettings _serializerSettings;
        public ScheduleController(IMapper mapper, IHttpContextAccessor contextAccessor, IScheduleDataAccess daSchedule, CustomerResolver serviceResolver, IWebHostEnvironment _env,
            ILoggerFactory loggerFactory, DAccess data, IHolidayDataAccess daHoliday)
        {
            _logger = loggerFactory.CreateLogger<ScheduleController>();
            this.daSchedule = daSchedule;
            this.daHoliday = daHoliday;
            this._dAccess = data;
            this.env = _env;
            this._mapper = mapper;
            // The customer data access is chosen from the caller's "LoyaltyEnabled" claim, and "1"
            // is used when the claim is absent. This reads HttpContext at construction time, so
            // the controller has to be created inside a request.
            daCustomer = serviceResolver(contextAccessor.HttpContext.User.Claims.FirstOrDefault(x => x.Type.Equals("LoyaltyEnabled"))?.Value ?? "1");
            this._serializerSettings = new JsonSerializerSettings()
            {
                Formatting = Formatting.Indented
            };
        }

        /// <summary>
        /// Returns a GUID that a client attaches to a new booking; SaveSchedule rejects a new
        /// schedule whose GUID CheckGuid already reports, so the value handed out here must be one
        /// CheckGuid does not report.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("api/GetGuid")]
        public async Task<IActionResult> GetGuid()
        {
            try
            {
                string GUID;
                // Draws fresh GUIDs until CheckGuid returns false. A collision is unlikely, so the
                // loop normally runs once, but each pass costs one data-layer call.
                do
                {
                    GUID = Guid.NewGuid().ToString();
                } while (await daSchedule.CheckGuid(GUID));

                return Ok(new
                {
                    GUID
                });
            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse { result = ex.Message, status = "error" });
            }
        }

        /// <summary>
        /// Passes the raw JSON filter straight to GetSchedules and returns the result as an object,
        /// which the MVC formatter serialises.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("api/GetScheduleList")]
        public async Task<IActionResult> GetScheduleList([FromBody] JObject param)
        {
            try
            {
                var schedule = await daSchedule.GetSchedules(param);
                return Ok(schedule);
            }
            catch (Exception ex)
            {
                return BadRequest(new FunctionResponse { result = ex.Message, status = "error" });
            }
        }

        /// <summary>
        /// Unlike the sibling list actions, the result is first serialised with Newtonsoft, so the
        /// body is that JSON text rather than an object formatted by MVC.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("api/GetEmpScheduleList")]
        public async Task<IActionResult> GetEmpScheduleList([FromBody] JObject param)
        {
            try
            {
                var schedule = await daSchedule.GetEmpSchedules(param);
                return Ok(JsonConvert.SerializeObject(schedule));
            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse { result = ex.Message, status = "error" });
            }
        }

        [HttpPost]
        [Authorize]
        [Route("api/GetRoomScheduleList")]
        public async Task<IActionResult> GetRoomScheduleList([FromBody] JObject param)
        {
            try
            {
                var schedule = await daSchedule.GetRoomSchedules(param);
                return Ok(schedule);
            }
            catch (Exception ex)
            {
                return BadRequest(new FunctionResponse { result = ex.Message, status = "error" });
            }
        }

        /// <summary>
        /// Returns the customer together with the schedule rows, where the customer id is taken
        /// from the first row.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("api/GetCustomerSchedule")]
        public async Task<IActionResult> GetCustomerSchedule([FromBody] JObject param)
        {
            try
            {

                IEnumerable<dynamic> source = await daSchedule.GetCustomerSchedules(param);
                // When no schedules match, FirstOrDefault gives null and GetCustomer is called
                // with a null id; the response then carries whatever that call returns beside an
                // empty schedule list.
                var customer = await daCustomer.GetCustomer(source.FirstOrDefault()?.CustomerId);
                return new OkObjectResult(new
                {
                    customer = customer,
                    schedule = source
                });
            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse { result = ex.Message, status = "error" });
            }
        }

        /// <summary>
        /// Releases the temporary hold identified by the GUID and serviceGuid found under "data".
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("api/DeleteTempSchedule")]
        public async Task<IActionResult> DeleteTempSchedule([FromBody] object param)
        {
            try
            {
                // Expired holds are purged before each hold, validate or slot query, so stale
                // holds from abandoned bookings do not linger between those calls.
                await daSchedule.RemoveExpiredTempSchedule();

                JObject SObject = param as JObject;
                JToken dataToken = SObject.GetValue("data");

                var setts = new JsonSerializerSettings();
                setts.NullValueHandling = NullValueHandling.Ignore;

                // The "mode" key must be present even though the delete does not depend on it; if
                // it is missing, GetValue returns null, ToString throws, and the client gets a
                // 400.
                string mode = SObject.GetValue("mode").ToString();
                dynamic data = JsonConvert.DeserializeObject<dynamic>(dataToken.ToString(), setts);
                await daSchedule.DeleteTempSchedule(new TempScheduleDetails
                {
                    GUID = data.GUID,
                    serviceGuid= data.serviceGuid
                });

                return new OkObjectResult(new FunctionResponse { status = "ok" });
            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse { result = ex.Message, status = "error" });
            }
        }

        /// <summary>
        /// Checks one proposed service slot and, if it is free, reserves it as a temporary schedule
        /// so other bookings see it while the client finishes the form.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("api/ValidateSchedule")]
        public async Task<IActionResult> ValidateSchedule([FromBody] ApiModel<SVModel> param)
        {
            string message = string.Empty;
            try
            {
                await daSchedule.RemoveExpiredTempSchedule();

                string mode = param.mode;
                var Schedule = param.data;
                // The connecting user's settings decide whether POS integration is on, and that in
                // turn decides which check applies below.
                ConnectingUser cu = daSchedule.GetConnectingUser(User.Identity.Name);

                // With POS integration enabled, a service without a MappingCode is rejected
                // without checking time. Otherwise ValidateScheduleTime returns an error text, and
                // an empty text means the slot passed.
                if (string.IsNullOrEmpty(Schedule.Service.MappingCode) && cu.setting.IntegratePos)
                {
                    message = "Schedule is not mapped with Billing Software.";
                }
                else
                {
                    string error = await daSchedule.ValidateScheduleTime(Schedule);
                    message = error;
                }
                if (!string.IsNullOrEmpty(message))
                {
                    return new BadRequestObjectResult(new FunctionResponse { status = "error", message = message });
                }
                // The hold records the entry time and the slot's date, employee, room, times and
                // service, keyed by the booking GUID and serviceGuid. These are the same keys that
                // DeleteTempSchedule and SaveSchedule later use to release it.
                await daSchedule.SaveTempSchedule(new TempScheduleDetails
                {
                    TrnDate = DateTime.Now.ToLocalTime(),
                    DATE = Schedule.Date.ToLocalTime(),
                    CUSTOMERID = Schedule.CustomerId,
                    EMPLOYEE = new Employee { EMPLOYEEID = Schedule.EmployeeId },
                    ROOM = new Room { ROOMNO = Schedule.RoomNo },
                    STARTTIME = Schedule.STARTTIME,
                    ENDTIME = Schedule.ENDTIME,
                    SERVICE = Schedule.Service,
                    GUID = Schedule.GUID ,
                    SNO = Schedule.SNO,
                    serviceGuid= Schedule.serviceGuid
                });


                // A successful response carries the result of CheckSeries for this customer and
                // service, which is returned to the client unchanged.
                return Ok(new FunctionResponse
                {
                    status = "ok",
                    result = await daSchedule.CheckSeries(Schedule.CustomerId.ToString(), Schedule.Service.SERVICEID)
                });
            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse { result = ex.Message, status = "error" });
            }
        }

        /// <summary>
        /// Lists bookable times for one service with a specific employee, room and date at an
        /// outlet.
        /// </summary>
        [HttpPost]
        [Route("api/getTimeSlotForAppointment")]
        public async Task<IActionResult> getTimeSlotForAppointment([FromBody] JObject param)
        {
            try
            {
                await daSchedule.RemoveExpiredTempSchedule();

                // GetValue(...).ToString() throws when a key is absent, so customerId, outletId
                // and serviceId are required; the Value<T> reads below yield the type default
                // instead, such as 0 for a missing employeeId.
                string customerId = param.GetValue("customerId").ToString();
                string outletId = param.GetValue("outletId").ToString();
                int serviceId = param.GetValue("serviceId").ToObject<int>();
                string roomNo = param.Value<string>("roomNo");
                int empId = param.Value<int>("employeeId");
                DateTime appointmentDate = param.Value<DateTime>("appointmentDate");

                ConnectingUser cu = daSchedule.GetConnectingUser(User.Identity.Name);

                var timeList = await daSchedule.getTimeSlotForAppointment(outletId, customerId, serviceId,
                    empId, roomNo, appointmentDate);

                return Ok(new FunctionResponse { status = "ok", result = timeList });

            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse { result = ex.Message, status = "error" });
            }
        }

        /// <summary>
        /// Lists free times for a service at an outlet on a date, without choosing an employee or
        /// room.
        /// </summary>
        [HttpPost]
        [Route("api/getTimeSlotForService")]
        public async Task<IActionResult> getTimeSlotForService([FromBody] JObject param)
        {
            try
            {
                await daSchedule.RemoveExpiredTempSchedule();

                string customerId = param.GetValue("customerId")?.ToString();
                string outletId = param.GetValue("outletId").ToString();
                int serviceId = param.GetValue("serviceId").ToObject<int>();
                DateTime appointmentDate = param.Value<DateTime>("appointmentDate");

                ConnectingUser cu = daSchedule.GetConnectingUser(User.Identity.Name);
                var freeTimes = await daSchedule.GetFreeTimes(outletId, serviceId, appointmentDate);
                return Ok(new FunctionResponse { status = "ok", result = freeTimes });

            }
            catch (Exception ex)
            {
                // On failure this action puts the exception text in message rather than result,
                // unlike the other actions, so clients must read a different field here.
                return BadRequest(new FunctionResponse { message = ex.Message, status = "error" });
            }
        }

        /// <summary>
        /// Creates or updates a schedule with one or more service lines. ScheduleId 0 means create.
        /// A new schedule goes through validation, saving, an activity log, a branch notification
        /// and an SMS; an edit can save billing information first, then audits the change against
        /// the stored copy and sends an SMS only when the date, service or start time changed.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("api/SaveSchedule")]
        public async Task<IActionResult> SaveSchedule([FromBody] object param)
        {
            try
            {
                // Callers must send a JObject with "data" and "mode"; SaveAppointment relies on
                // this by passing a JObject built with JObject.FromObject.
                JObject SObject = param as JObject;
                JToken dataToken = SObject.GetValue("data");

                var setts = new JsonSerializerSettings();
                setts.NullValueHandling = NullValueHandling.Ignore;

                string mode = SObject.GetValue("mode").ToString();
                ScheduleInterface Schedule = JsonConvert.DeserializeObject<ScheduleInterface>(dataToken.ToString(), setts);

                var user = new ConnectingUser { user = User.Identity.Name };
                if (user == null)
                {
                    return BadRequest(new FunctionResponse { status = "error", result = "Authorization Failed" });
                }

                Settings settings;
                // This check only applies to new schedules. A GUID that CheckGuid already reports
                // means the same booking was submitted twice, and it is rejected before any hold
                // is released.
                if (Schedule.ScheduleId == 0 && await daSchedule.CheckGuid(Schedule.GUID))
                {
                    return BadRequest(new FunctionResponse { status = "error", result = "Duplicate Entry" });
                }
                // The temporary hold for this GUID is removed before the times are checked again.
                // It is removed whether or not the validation that follows passes.
                await daSchedule.DeleteTempSchedule(new TempScheduleDetails { GUID = Schedule.GUID });
                // Time and holiday checks run only when billableSchedule is 0, so a save that
                // carries billing (value 1) skips them.
                if (Schedule.billableSchedule == 0)
                {

                    foreach (var sd in Schedule.multipleServiceList)
                    {
                        // Each service line is checked as its own slot. ENDTIME is rebuilt from
                        // the EndTime time span in 12-hour form, so an EndTime of 14:30 becomes
                        // "02:30 PM". The first failing line ends the request.
                        string error = await daSchedule.ValidateScheduleTime(new SVModel
                        {
                            Date = Schedule.DATE,
                            CustomerId = Schedule.CUSTOMER.CUSID,
                            EmployeeId = sd.EMPLOYEE.EMPLOYEEID,
                            RoomNo = sd.ROOM.ROOMNO,
                            STARTTIME = sd.STARTTIME,
                            ENDTIME = DateTime.Today.Add(sd.EndTime).ToString("hh:mm tt"),
                            Service = sd.SERVICE,
                            ScheduleId = Schedule.ScheduleId
                        });
                        if (!string.IsNullOrEmpty(error))
                        {
                            return BadRequest(new FunctionResponse { status = "error", result = error });
                        }
                        // OverrideHoliday lets staff book an employee who is on holiday; without
                        // it, a true first item from CheckEmployeeHoliday rejects the save.
                        if (!Schedule.OverrideHoliday)
                        {
                            if ((await daHoliday.CheckEmployeeHoliday(sd.EMPLOYEE.EMPLOYEEID, Schedule.DATE, sd.STARTTIME, sd.ENDTIME)).Item1)
                            {
                                return BadRequest(new FunctionResponse { status = "error", result = "Employee will not be available on selected date." });

                            }
                        }
                    }
                }

                Schedule.UserId = user.user;
                // DATE and ENTRYDATE are converted to local time before storage; the edit branch
                // converts the stored copy the same way so that the audit compares like with like.
                Schedule.DATE = Schedule.DATE.ToLocalTime();
                Schedule.ENTRYDATE = DateTime.Now.ToLocalTime();


                settings = daSchedule.getSetting();
                // The SMS text fills @appointDate (as dd-MMM-yyyy, for example 05-Mar-2024),
                // @appointTime and @serviceName from the first service line only. An empty
                // multipleServiceList therefore throws here and the client gets a 400.
                var smsMessage = settings.SMSTemplate.Replace("@appointDate", Schedule.DATE.ToString("dd-MMM-yyyy")).Replace("@appointTime", Schedule.multipleServiceList[0].STARTTIME)
                    .Replace("@serviceName",
                Schedule.multipleServiceList[0].SERVICE.DESCRIPTION);


                // SaveSchedule must assign the new ScheduleId onto the object, because the
                // activity log, the notification and the returned result all read
                // Schedule.ScheduleId after the save.
                if (Schedule.ScheduleId == 0)
                {
                    await daSchedule.SaveSchedule(Schedule);
                    await daSchedule.SetUserActivityLog(user.user, "NEW", "Schedule Master", $"{Schedule.CUSTOMER.NAME} ({Schedule.ScheduleId})");

                    // Notify
                    Notification notificationData = new Notification(RecepientType.Branch, Schedule.branch?.branchId,
                        "New Appointment", new { Schedule.ScheduleId, customerName = Schedule.CUSTOMER.NAME, Schedule.branch?.branchId });
                    // Pushes a "New Appointment" notification to clients of the schedule's branch;
                    // with no branch set, the branch id sent is null.
                    await EventsController.NotifyClientsAsync(new Notification<Notification>(NotificationType.Notification, notificationData), _dAccess);
                   
                    // sendSMS catches all of its own errors, so an SMS failure never undoes or
                    // fails the save that has already happened.
                    await sendSMS(Schedule.CUSTOMER.MOBILE, Schedule.CUSTOMER.NAME, smsMessage, "new");

                }

                else
                {
                    // A billable edit saves billing first, and an error from SaveBillingInfo
                    // returns before the schedule itself is updated.
                    if (Schedule.billableSchedule == 1)
                    {
                        string error = await daSchedule.SaveBillingInfo(Schedule);
                        if (!string.IsNullOrEmpty(error))
                        {
                            return new BadRequestObjectResult(new FunctionResponse { status = "error", result = error });
                        }
                    }
                    // The stored version is read before UpdateSchedule overwrites it, since
                    // GetAudits needs the old values to list the changed fields.
                    var prevSchedule = await daSchedule.GetSchedule(Schedule.ScheduleId);
                    prevSchedule.DATE = prevSchedule.DATE.ToLocalTime();
                    prevSchedule.ENTRYDATE = prevSchedule.ENTRYDATE.ToLocalTime();

                    var audits = daSchedule.GetAudits(prevSchedule, Schedule, "");
                    await daSchedule.UpdateSchedule(Schedule);
                    await daSchedule.SetUserActivityLog(user.user, "EDIT",
                        "Schedule Master", $"{Schedule.CUSTOMER.NAME} ({Schedule.ScheduleId})", Schedule, audits);

                    // An update SMS goes out only if the audits name DATE, the first line's
                    // SERVICEID or the first line's STARTTIME, matched by exact field name. A
                    // change limited to a second service line or to the room sends nothing.
                    if (audits.Any(x => new string[] { "DATE", "multipleServiceList[0].SERVICE.SERVICEID", "multipleServiceList[0].STARTTIME" }.Any(y => y.Equals(x.FieldName))))
                    {
                        await sendSMS(Schedule.CUSTOMER.MOBILE, Schedule.CUSTOMER.NAME, smsMessage, "update");
                    }
                }


                return new OkObjectResult(new FunctionResponse { status = "ok", result = Schedule.ScheduleId });
            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse { result = ex.Message, status = "error" });
            }
        }

        /// <summary>
        /// Books an appointment from flat fields (customer, outlet, service, date and time). It
        /// fills in the service's first employee and first room, then passes the result through
        /// SaveSchedule so the same validation and notification steps apply.
        /// </summary>
        [HttpPost]
        [Route("api/SaveAppointment")]
        public async Task<IActionResult> SaveAppointment([FromBody] JObject param)
        {
            try
            {
                List<SpaAudit> audits = null;

                // custom logic
                string mode = param.GetValue("mode").ToString();
                string guid = param.GetValue("guid").ToString();
                string customerId = param.GetValue("customerId").ToString();
                string branchId = param.GetValue("outletId").ToString();
                int serviceId = param.GetValue("serviceId").ToObject<int>();
                int scheduleId = param.GetValue("scheduleId").ToObject<int>();
                // appointmentDate is parsed with DateTime.Parse under the server culture, and an
                // unparseable value throws, which gives a 400.
                DateTime startDate = DateTime.Parse(param.GetValue("appointmentDate").ToString());
                string startTime = param.GetValue("appointmentTime").ToString();

                var customer = await daCustomer.GetCustomer(customerId);

                // The whole service list is loaded and filtered in memory by SERVICEID.
                // ExtraElements is cleared on the match before it is copied into the schedule.
                var service = (await _dAccess.GetServices(string.Empty)).FirstOrDefault(x => x.SERVICEID == serviceId);
                if (service != null)
                    service.ExtraElements = null;
                if (customer == null || service == null)
                {
                    return new BadRequestObjectResult(new FunctionResponse { status = "error", result = "Invalid Customer,  or Service Id" });
                }
                // Staff and room come from the service's own lists, so a service with either list
                // empty cannot be booked through this action. The first entry of each list is
                // always used.
                if (service.employees.Length == 0)
                {
                    return new BadRequestObjectResult(new FunctionResponse { status = "error", result = "Staff is not available for selected Service." });
                }
                if (service.rooms.Length == 0)
                {
                    return new BadRequestObjectResult(new FunctionResponse { status = "error", result = "Room is not available for selected Service." });
                }
                var emp = service.employees[0];
                var room = service.rooms[0];
                // ENDTIME is the start time plus TIMEDURATION_MIN in 24-hour form; for example
                // "10:00" with 45 minutes gives "10:45". The branch is the service branch whose id
                // matches outletId, or null when none matches.
                var inputSchedule = new ScheduleInterface
                {
                    GUID = guid,
                    CUSTOMER = customer,
                    DATE = startDate,
                    ENTRYDATE = DateTime.Now,
                    UserId = User.Identity.Name,
                    branch = service.branches.FirstOrDefault(x => x.branchId == branchId),
                    multipleServiceList = new List<ScheduleDetails>() {
                        new ScheduleDetails { SERVICE = service,
                        EMPLOYEE = new Employee { EMPLOYEEID = emp.id, NAME = emp.name }, ROOM = new Room { ROOMNO = room.id, DESCRIPTION = room.name },
                        STARTTIME = startTime, ENDTIME = Convert.ToDateTime(startTime).AddMinutes(service.TIMEDURATION_MIN).ToString("HH:mm"), RATE = service.RATE }
                    }
                };
                // scheduleId 0 makes SaveSchedule treat this as a new booking; any other value
                // edits that schedule.
                inputSchedule.ScheduleId = scheduleId;

                // end of custom logic
                return await SaveSchedule(JObject.FromObject(new
                {
                    mode = mode,
                    data = inputSchedule
                }));

            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse { result = ex.Message, status = "error" });
            }
        }

        /// <summary>
        /// Lists a customer's upcoming appointments as compact DTOs, each built from the schedule's
        /// first service line.
        /// </summary>
        [HttpGet]
        [Route("api/GetUpcomingAppointments")]
        public async Task<IActionResult> GetUpcomingAppointments(string customerId)
        {
            try
            {
                // A missing or empty customerId gives 400, and no upcoming schedules gives 404
                // with status "info" and total 0, so clients must treat that 404 as an empty list.
                if (string.IsNullOrEmpty(customerId))
                    return BadRequest(new FunctionResponse 
                    {
                        status = "error",
                        result = "Customer ID is required"
                    });

                var schedules = await daSchedule.GetUpcomingSchedules(customerId);
                
                if (!schedules.Any())
                    return NotFound(new FunctionResponse
                    {
                        status = "info",
                        result = "No upcoming schedules found",
                        total = schedules.Count()
                    });

                var appointmentDtos = new List<UpcommingAppointmentDto>();

                // Each schedule needs at least one service line, because the time and service
                // fields are read from multipleServiceList[0].
                foreach (var schedule in schedules)
                {
                    appointmentDtos.Add(new UpcommingAppointmentDto
                    {
                        scheduleId = schedule.ScheduleId,
                        customer = new IdNameDtos<string>
                        {
                            id = schedule.CUSTOMER.CUSID,
                            name = schedule.CUSTOMER.NAME
                        },
                        appoinmentDate = schedule.DATE,
                        appoinmentTime = schedule.multipleServiceList[0].STARTTIME,
                        service = new IdNameDtos<int>
                        {
                            id = schedule.multipleServiceList[0].SERVICE.SERVICEID,
                            name = schedule.multipleServiceList[0].SERVICE.DESCRIPTION
                        },
                        outlet = schedule.branch
                    });
                }

                return Ok(new FunctionResponse
                {
                    status = "ok",
                    result = appointmentDtos
                });
            }
            catch (Exception ex)
            {
                return BadRequest(new FunctionResponse
                {
                    result = ex.Message,
                    status = "error"
                });
            }
        }

        /// <summary>
        /// Cancels the bill attached to a schedule, then stores the schedule again as non-billable
        /// with KOTID 0.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("api/CancelBill")]
        public async Task<IActionResult> CancelBill([FromBody] object param)
        {
            try
            {
                JObject SObject = param as JObject;
                JToken dataToken = SObject.GetValue("data");

                var setts = new JsonSerializerSettings();
                setts.NullValueHandling = NullValueHandling.Ignore;

                string mode = SObject.GetValue("mode").ToString();
                ScheduleInterface Schedule = JsonConvert.DeserializeObject<ScheduleInterface>(dataToken.ToString(), setts);

                var user = new ConnectingUser { user = User.Identity.Name };
                if (user == null)
                {
                    return new BadRequestObjectResult(new FunctionResponse { status = "error", result = "Authorization Failed" });
                }
                // billableSchedule is set to 0 before CancelBill is called, so CancelBill receives
                // the schedule already marked non-billable. If CancelBill returns an error,
                // nothing is updated.
                Schedule.billableSchedule = 0;
                string error = await daSchedule.CancelBill(Schedule);
                if (!string.IsNullOrEmpty(error))
                {
                    return new BadRequestObjectResult(new FunctionResponse { status = "error", result = error });
                }
                Schedule.KOTID = 0;
                Schedule.DATE = Schedule.DATE.ToLocalTime();
                await daSchedule.UpdateSchedule(Schedule);

                return new OkObjectResult(new FunctionResponse { status = "ok" });
            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse { result = ex.Message, status = "error" });
            }
        }

        /// <summary>
        /// Deletes a schedule after logging the stored version of it.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("api/DeleteSchedule")]
        public async Task<IActionResult> DeleteSchedule([FromBody] object param)
        {
            try
            {
                var user = new ConnectingUser { user = User.Identity.Name };
                if (user == null)
                {
                    return new BadRequestObjectResult(new FunctionResponse { status = "error", result = "Authorization Failed" });
                }

                JObject SObject = param as JObject;
                JToken dataToken = SObject.GetValue("data");

                var setts = new JsonSerializerSettings();
                setts.NullValueHandling = NullValueHandling.Ignore;

                string mode = SObject.GetValue("mode").ToString();
                ScheduleInterface Schedule = JsonConvert.DeserializeObject<ScheduleInterface>(dataToken.ToString(), setts);
                // The previous copy is read and logged before DeleteSchedule runs, because after
                // deletion there would be nothing left to record.
                var prevSchedule = await daSchedule.GetSchedule(Schedule.ScheduleId);

                await daSchedule.SetUserActivityLog(user.user, "Delete", "Appointment", $"{Schedule.CUSTOMER.NAME} ({Schedule.ScheduleId})", prevSchedule);

                await daSchedule.DeleteSchedule(Schedule);

                return new OkObjectResult(new FunctionResponse { status = "ok" });
            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse { result = ex.Message, status = "error" });
            }
        }

        /// <summary>
        /// Loads a single schedule by the "sid" inside "data". Convert.ToInt32 throws for a
        /// non-numeric sid, which gives a 400.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("api/loadScheduleById")]
        public async Task<IActionResult> GetScheduleById([FromBody] object SObject)
        {
            try
            {
                JObject jsonObj = SObject as JObject;
                dynamic dataToken = jsonObj.GetValue("data");
                var sid = dataToken.GetValue("sid").ToString();

                var schedule = await daSchedule.GetSchedule(Convert.ToInt32(sid));

                // The response body is pre-serialised Newtonsoft JSON text wrapping the status and
                // the schedule.
                return new OkObjectResult(JsonConvert.SerializeObject(new { status = "ok", result = schedule}));
      
            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse { result = ex.Message, status = "error" });
            }
        }


        //send email
        [HttpPost]
        [Authorize]
        [Route("api/SendEmail")]
        public async Task<IActionResult> SendEmail([FromBody] object param)
        {
            // Emails an HTML schedule supplied by the client to every address in the configured
            // ClientList, sent from the configured account through the Gmail API.
            try
            {
                JObject SObject = param as JObject;
                JToken dataToken = SObject.GetValue("data");
                JToken mode = SObject.GetValue("mode");
                dynamic emailSetting = daSchedule.GetEmailSetting();

                var builder = new BodyBuilder();
                // Template-binding comment markers and a generated _ngcontent attribute are
                // stripped out of the client-rendered HTML by exact string match. Any other
                // variant of these markers stays in the email body.
                var data = dataToken.ToString().Replace("<!--template bindings={\n  \"ng-reflect-ng-for-of\": \"[object Object]\"\n}-->", "");
                data = data.Replace("_ngcontent-kwq-20=\"\"", "");
                data = data.Replace("<!--template bindings={\n  \"ng-reflect-ng-if\": null\n}-->", "");
                builder.HtmlBody = data;

                var message = new MimeMessage();
                message.From.Add(MailboxAddress.Parse(emailSetting.Server.EmailId));
                message.Subject = "Appointment Schedule On " + mode.ToString();
                message.Body = builder.ToMessageBody();

                // ClientList is enumerated as strings, and MailboxAddress.Parse throws on a
                // malformed address, which aborts the whole send.
                foreach (string email in emailSetting.Server.ClientList)
                {
                    message.To.Add(MailboxAddress.Parse(email));
                }

                SendGmail(message, emailSetting.Server.EmailId);

                return new OkObjectResult(new { status = "ok", result = ""});
            }
            catch (Exception ex)
            {
                while (ex.InnerException != null) ex = ex.InnerException;
                // The innermost exception is unwrapped so that the client sees the root cause,
                // such as a Gmail API or parse error, rather than a wrapper message.
                return new BadRequestObjectResult(new { status = "error", result = ex.Message });
            }
        }

        /// <summary>
        /// Sends one SMS through an HTTP GET to the configured gateway and logs the outcome. It is
        /// routed as an action and is also called directly by SaveSchedule and OneDayBeforeSms.
        /// </summary>
        [Route("api/sendSms")]
        [HttpGet]
        [Authorize]
        public async Task sendSMS(string mobiles, string cname, string message, string flag)
        {
            try
            {
                var s = _dAccess.getSetting();
                // With SMS disabled in settings, nothing is sent and nothing is logged.
                if (!s.EnableSMS)
                {
                    return;
                }

                // Only the message text is URL-escaped; the token, sender and recipient numbers
                // are placed into the query string as they are. A null SMSUrl falls back to a
                // built-in base address.
                string url = $"{s.SMSUrl ?? "http://api.sparrowsms.com"}/v2/sms/?token={s.SMSToken}&from={s.SMSFrom}&to={mobiles}&text={Uri.EscapeDataString(message ?? string.Empty)}";
                _logger.LogInformation($"Sending SMS from {s.SMSFrom} to {mobiles}");
                using HttpClient client = new HttpClient();

                var result = await client.GetAsync(url);
                // The log date is today's date with the time part dropped.
                DateTime date = DateTime.Now.Date;
                if (result != null)
                {
                    // A 200 response is logged with the caller's flag ("new", "update" or
                    // "reminder"), and any other status is logged as "failed". Exceptions reach
                    // the empty catch below, so a thrown request writes no log entry at all.
                    if (result.StatusCode == HttpStatusCode.OK)
                    {
                        var dt = new Messages { messageSend = message, mobile = mobiles, customerName = cname == null ? "" : cname, status = flag, date = date };
                        daSchedule.SaveMessageLog(dt);
                    }
                    else
                    {
                        var dt = new Messages { messageSend = message, mobile = mobiles, customerName = cname == null ? "": cname, status = "failed", date = date };
                        daSchedule.SaveMessageLog(dt);
                    }
                }

            }
            catch
            {
            }

        }
        /// <summary>
        /// Sends a prepared MIME message through the Gmail API as EmailId, authorising with OAuth
        /// on every call.
        /// </summary>
        public bool SendGmail(MimeMessage message, string EmailId)
        {
            string[] Scopes = { GmailService.Scope.GmailSend };

            UserCredential credential;
            // client_secret.json is read from the process working directory, and tokens are cached
            // under .credentials in that same directory, keyed by EmailId. Without a cached token,
            // AuthorizeAsync starts an interactive browser consent, and .Result blocks the request
            // until it completes.
            using (var stream = new FileStream("client_secret.json", FileMode.Open, FileAccess.Read))
            {
                string credPath = Directory.GetCurrentDirectory();
                credPath = Path.Combine(credPath, ".credentials/gmail-dotnet-quickstart.json");
                credential = GoogleWebAuthorizationBroker.AuthorizeAsync(
                        GoogleClientSecrets.Load(stream).Secrets,
                        Scopes,
                        EmailId,
                        CancellationToken.None,
                        new FileDataStore(credPath, true)).Result;
                Console.WriteLine("Credential file saved to: " + credPath);
            }

            var service = new GmailService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = "IMS - AppointX",
            });

            // The Gmail API expects the whole RFC 822 message in Raw as base64url text, so the
            // MimeMessage is rendered to text and encoded.
            var result = service.Users.Messages.Send(new Message
            {
                Raw = Base64UrlEncode(message.ToString())
            }, EmailId).Execute();

            return true;
        }

        /// <summary>
        /// Base64url encoding: standard base64 with '+' replaced by '-', '/' replaced by '_', and
        /// the '=' padding removed; for example "a" becomes "YQ==" and then "YQ".
        /// </summary>
        private string Base64UrlEncode(string input)
        {
            var inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
            // Special "url-safe" base64 encode.
            return Convert.ToBase64String(inputBytes)
              .Replace('+', '-')
              .Replace('/', '_')
              .Replace("=", "");
        }

        /// <summary>
        /// Builds the path a file is saved under inside folder. Any directory part of name is
        /// dropped, and the result must still resolve inside folder or the method throws.
        /// </summary>
        private static string GetUploadPath(string folder, string name)
        {
            string fullFolder = Path.GetFullPath(folder);
            // Path.GetFileName keeps only the last segment, so "../x.txt" becomes "x.txt", and a
            // null name is treated as an empty string.
            string fullPath = Path.GetFullPath(Path.Combine(fullFolder, Path.GetFileName(name ?? string.Empty)));
            // The comparison adds a trailing separator, so a sibling such as "TreatmentDocs2" does
            // not pass as inside "TreatmentDocs". A name that reduces to the folder itself also
            // fails this check.
            if (!fullPath.StartsWith(fullFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Invalid file name.");
            }
            return fullPath;
        }


        //treatment

        [HttpGet]
        [Authorize]
        [Route("api/GetTreatmentList")]
        public async Task<IActionResult> GetTreatmentList([FromQuery] int currentPage, [FromQuery] int maxResultCount, [FromQuery] string Mobile_like, [FromQuery] string Patient_like, 
            [FromQuery] string Healer_like, [FromQuery] string Date_like)
        {
            // Pages the treatment list with optional like-filters on mobile, patient, healer and
            // date.
            try
            {
                // An absent date filter is passed as 2000-01-01. An unparseable date returns 200
                // "ok" with no result, not an error.
                DateTime dtq = new DateTime(2000, 01, 01);
                if (!String.IsNullOrEmpty(Date_like))
                {
                    if (!DateTime.TryParse(Date_like, out dtq))
                        return new OkObjectResult(new FunctionResponse { status = "ok" });
                }
                var treatmentList = await daSchedule.GetTreatment(currentPage, maxResultCount, Mobile_like, Patient_like, Healer_like, dtq);
                return Ok(treatmentList);
            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse { result = ex.Message, status = "error" });
            }
        }

        /// <summary>
        /// Returns the treatments for one date as pre-serialised JSON text.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("api/getTreatmentListDetails")]
        public async Task<IActionResult> GetTreatmentListDetails(DateTime date)
        {
            try
            {
                var treatmentList = await daSchedule.GetTreatments(date);
                return new OkObjectResult(JsonConvert.SerializeObject(treatmentList));
            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse { result = ex.Message, status = "error" });
            }
        }

        /// <summary>
        /// Saves a treatment from a multipart form: the JSON record in the "data" field plus any
        /// uploaded documents. Files are written under wwwroot/TreatmentDocs/{ScheduleId} and their
        /// web paths are stored on the record.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("api/saveTreatment")]
        public async Task<IActionResult> SaveTreatment()
        {
            try
            {
                // The request must be multipart or form-encoded, because Request.Form throws for
                // any other content type.
                var data = Request.Form["data"];
                string dataToken = data.ToString();

                var setts = new JsonSerializerSettings();
                setts.NullValueHandling = NullValueHandling.Ignore;

                Treatment treatment = JsonConvert.DeserializeObject<Treatment>(dataToken, setts);
                ConnectingUser user = daSchedule.GetConnectingUser(User.Identity.Name);
                if (user == null)
                {
                    return new BadRequestObjectResult(new FunctionResponse { status = "error", result = "Authorization Failed" });
                }
                if (string.IsNullOrEmpty(treatment.Patient.NAME))
                {
                    return new BadRequestObjectResult(new FunctionResponse { status = "error", result = "Patient name cannot be empty or  null" });
                }
                if (string.IsNullOrEmpty(treatment.Healer.NAME))
                {
                    return new BadRequestObjectResult(new FunctionResponse { status = "error", result = "Staff name cannot emptybe  or null" });
                }
                if (string.IsNullOrEmpty(treatment.Patient.MOBILE))
                {
                    return new BadRequestObjectResult(new FunctionResponse { status = "error", result = "Mobile  cannot be empty or null" });
                }
                // When the setting ties treatments to appointments, a new treatment (DocumentId 0)
                // whose schedule already has one is rejected, so each schedule gets at most one
                // treatment.
                if (user.setting.IntegrateTreatmentWithAppointment && treatment.DocumentId == 0 && await daSchedule.checkTreatment(treatment.ScheduleId))
                {
                    return new BadRequestObjectResult(new FunctionResponse { status = "error", result = "Duplicate Entry" });
                }
                else
                {
                    if (treatment.DocumentId == 0)
                    {
                        if (Request.Form.Files != null && Request.Form.Files.Count > 0)
                        {
                            string path = "TreatmentDocs";
                            string webRootPath = env.WebRootPath;
                            string folderPath = Path.Combine(webRootPath, path, treatment.ScheduleId.ToString());
                            // The array is sized to the total file count, but only non-empty files
                            // fill slots. With three files where the second is empty, it ends as
                            // ["/TreatmentDocs/5/a", "/TreatmentDocs/5/c", null].
                            treatment.TreatmentDocuments = new string[Request.Form.Files.Count];
                            if (!Directory.Exists(folderPath))
                            {
                                Directory.CreateDirectory(folderPath);
                            }
                            int i = 0;
                            foreach (var file in Request.Form.Files)
                            {
                                if (file.Length > 0)
                                {

                                    // The stored web path uses file.FileName as sent, while the
                                    // file on disk is named by GetUploadPath.
                                    treatment.TreatmentDocuments[i++] = "/TreatmentDocs/" + treatment.ScheduleId.ToString()
                                        + "/" + file.FileName;
                                    // FileMode.Create overwrites an existing file with the same
                                    // name in this schedule's folder.
                                    var filepath = GetUploadPath(folderPath, file.FileName);
                                    using (var fileStream = new FileStream(filepath, FileMode.Create))
                                    {
                                        file.CopyTo(fileStream);
                                    }
                                }
                            }
                        }
                        treatment.UserId = user.user;
                        await daSchedule.SaveTreatment(treatment);
                        await daSchedule.SetUserActivityLog(user.user, "NEW", "Treatment Master", $"{treatment.Patient.NAME} ({treatment.DocumentId})");

                    }
                    else
                    {
                        // For an edit, the existing document list is looked up by ScheduleId and
                        // new uploads are appended to it, so documents saved earlier are kept.
                        Treatment prevTreatment = await daSchedule.GetTreatmentByScheduleId(treatment.ScheduleId);
                        if (Request.Form.Files != null && Request.Form.Files.Count > 0)
                        {
                            string path = "TreatmentDocs";
                            string webRootPath = env.WebRootPath;
                            string folderPath = Path.Combine(webRootPath, path, treatment.ScheduleId.ToString());
                            if (!Directory.Exists(folderPath))
                            {
                                Directory.CreateDirectory(folderPath);
                            }
                            int len = prevTreatment.TreatmentDocuments?.Length ?? 0, i = len + 1;
                            foreach (var file in Request.Form.Files)
                            {
                                if (file.Length > 0)
                                {
                                    var document = "/TreatmentDocs/" + treatment.ScheduleId.ToString()
                                        + "/" + file.FileName;
                                    // Documents are appended one at a time, and a null list is
                                    // treated as empty.
                                    prevTreatment.TreatmentDocuments = (prevTreatment.TreatmentDocuments ?? Enumerable.Empty<string>()).Concat(new[] { document }).ToArray();
                                    var filepath = GetUploadPath(folderPath, file.FileName);
                                    using (var fileStream = new FileStream(filepath, FileMode.Create))
                                    {
                                        file.CopyTo(fileStream);
                                    }
                                }
                            }
                            // When no files are uploaded, the record keeps whatever
                            // TreatmentDocuments the client sent.
                            treatment.TreatmentDocuments = prevTreatment.TreatmentDocuments;
                        }
                        // The stored treatment is fetched by DocumentId and compared with the
                        // incoming one before UpdateTreatment overwrites it, so the audit lists
                        // real changes.
                        var audits = daSchedule.GetAudits(await daSchedule.GetTreatment(treatment.DocumentId), treatment, "");
                        await daSchedule.UpdateTreatment(treatment);
                        await daSchedule.SetUserActivityLog(user.user, "EDIT",
                            "Treatment Master", $"{treatment.Patient.NAME} ({treatment.DocumentId})", treatment, audits);
                    }
                    // Success is returned as indented JSON text built with the shared serializer
                    // settings.
                    var res = JsonConvert.SerializeObject(new FunctionResponse { status = "ok"}, _serializerSettings);

                    return new OkObjectResult(res);
                }
            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse { result = ex.Message, status = "error" });
            }
        }

        //treatment send email
        [HttpPost]
        [Authorize]
        [Route("api/sendTreatmentEmail")]
        public IActionResult sendTreatmentEmail([FromBody] Treatment treatment)
        {
            // Renders the treatment to PDF, then emails it to the patient; the order matters
            // because the email attaches the file that GeneratePdf writes.
            try
            {
                ConnectingUser user = new ConnectingUser { user = User.Identity.Name };
                if (user == null)
                {
                    return new BadRequestObjectResult(new FunctionResponse { status = "error", result = "Authorization Failed" });
                }

                // Its FileContentResult return value is discarded here; only the file left on disk
                // is used by the next step.
                GeneratePdf(treatment);

                SendTreatmentEmail(treatment);

                return new OkObjectResult(new FunctionResponse { status = "ok", result = "Send Email" });
            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse { result = ex.Message, status = "error" });
            }
        }

        /// <summary>
        /// Loads the treatment for the "sid" schedule id inside "data" and returns it as
        /// pre-serialised JSON text.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("api/loadTreatmentByScheduleId")]
        public async Task<IActionResult> loadTreatmentByScheduleId([FromBody] object SObject)
        {
            try
            {
                JObject jsonObj = SObject as JObject;
                dynamic dataToken = jsonObj.GetValue("data");
                var sid = dataToken.GetValue("sid").ToString();

                var treatment = await daSchedule.GetTreatmentByScheduleId(Convert.ToInt32(sid));

                return new OkObjectResult(JsonConvert.SerializeObject(new { status = "ok", result = treatment}));

            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse { result = ex.Message, status = "error" });
            }
        }

        //follow up list
        [HttpGet]
        [Authorize]
        [Route("api/getFollowUpList")]
        public async Task<IActionResult> GetFollowUpList(DateTime TreatmentDate)
        {
            // Returns the follow-up list for a treatment date as pre-serialised JSON text.
            try
            {
                var followUpList = await daSchedule.GetFollowUpList(TreatmentDate);
                return new OkObjectResult(JsonConvert.SerializeObject(followUpList));

            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse { result = ex.Message, status = "error" });
            }
        }

        /// <summary>
        /// Deletes a treatment when mode is "delete", logging the stored copy first.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("api/deleteTreatment")]
        public async Task<IActionResult> deleteTreatment([FromBody] object param)
        {
            try
            {
                JObject SObject = param as JObject;
                JToken dataToken = SObject.GetValue("data");

                var setts = new JsonSerializerSettings();
                setts.NullValueHandling = NullValueHandling.Ignore;

                string mode = SObject.GetValue("mode").ToString();
                Treatment treat = JsonConvert.DeserializeObject<Treatment>(dataToken.ToString(), setts);

                var user = new ConnectingUser { user = User.Identity.Name };
                if (user == null)
                {
                    return new BadRequestObjectResult(new FunctionResponse { status = "error", result = "Authorization Failed" });
                }
                treat.UserId = user.user;
                // Any other mode returns "ok" without changing anything.
                if (mode == "delete")
                {
                    // The log reads the patient name from the stored record rather than the
                    // request, so a delete request only needs to carry the DocumentId.
                    var prevTreatment = await daSchedule.GetTreatment(treat.DocumentId);
                    await daSchedule.SetUserActivityLog(user.user, mode, "Treatment Master", $"{prevTreatment.Patient.NAME} ({prevTreatment.DocumentId})", prevTreatment);
                    await daSchedule.DeleteTreatment(treat);
                }

                return new OkObjectResult(new FunctionResponse { status = "ok" });
            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse { result = ex.Message, status = "error" });
            }
        }

        /// <summary>
        /// Reminder job open to anonymous callers: it sends one SMS to every schedule on tomorrow's
        /// date.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        [Route("api/OnedaySms")]
        public async Task<IActionResult> OneDayBeforeSms()
        {
            try
            {
                DateTime today = DateTime.Now.Date;
                // "Tomorrow" is server-local midnight plus one day; for example, a call at 23:50
                // on the 4th targets the 5th.
                var tomorrow = today.AddDays(1);
                
                var scheduleList = await daSchedule.GetSendSmsList(tomorrow);
                string message = string.Empty;
                if (scheduleList.Count > 0)
                {
                    foreach (var schedule in scheduleList)
                    {
                        // Settings are re-read for every schedule, so a template edited during the
                        // run applies to the messages sent after the edit.
                        var settings = daSchedule.getSetting();
                        message = settings.SMSTemplate.Replace("@appointDate", schedule.DATE.ToString("dd-MMM-yyyy")).Replace("@appointTime", schedule.multipleServiceList[0].STARTTIME)
                            .Replace("@serviceName",
                        schedule.multipleServiceList[0].SERVICE.DESCRIPTION);

                        await sendSMS(schedule.CUSTOMER.MOBILE, schedule.CUSTOMER.NAME, message, "reminder");
                    }
                }
                // "Message Sent" is returned even when individual SMS calls fail, because sendSMS
                // swallows its errors.
                return new OkObjectResult("Message Sent");
            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(ex.Message);
            }
        }


        /// <summary>
        /// Pages one patient's treatment history and exposes the total in the X-Total-Count header
        /// for client-side paging.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("api/getPatientTreatmentHistory")]
        public async Task<IActionResult> getPatientTreatmentHistory([FromQuery] string id, [FromQuery] int currentPage, [FromQuery] int maxResultCount)
        {
            try
            {
                FunctionResponse data = await daSchedule.getPatientTreatmentHistory(id, currentPage, maxResultCount);
                // Headers.Add throws if the header already exists, so this action must not be
                // combined with anything else that sets X-Total-Count.
                HttpContext.Response.Headers.Add("X-Total-Count", data.total.ToString());
                return new OkObjectResult(JsonConvert.SerializeObject(data));
            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse { status = "error", result = ex.Message });
            }
        }

        /// <summary>
        /// Renders the treatment's HTML into an A4 PDF under wwwroot/Treatment in the working
        /// directory, named after the patient's mobile number, and wraps the bytes as a download.
        /// </summary>
        public object GeneratePdf(Treatment treatment)
        {
            string currentDirectory = Directory.GetCurrentDirectory();
            string pdfDirectory = Path.Combine(currentDirectory, "wwwroot", "Treatment");
            if (!Directory.Exists(pdfDirectory))
            {
                Directory.CreateDirectory(pdfDirectory);
            }

            PdfGenerateClass pdf = new PdfGenerateClass();
            // A second treatment for the same mobile number writes to the same file name, so the
            // latest render is the one the email attaches.
            var file = pdf.generatePdf(pdf.Html(treatment), pdfDirectory, treatment.Patient.MOBILE, "A4");
            FileContentResult response = new FileContentResult(System.IO.File.ReadAllBytes(file), "application/pdf");
            response.FileDownloadName = treatment.Patient.MOBILE + ".pdf";
            return response;
        }

        /// <summary>
        /// Emails the patient the PDF that GeneratePdf produced over SMTP with password login.
        /// GeneratePdf must run first, or the attachment path does not exist and sending throws.
        /// </summary>
        public void SendTreatmentEmail(Treatment treatment)
        {
            string currentDirectory = Directory.GetCurrentDirectory();
            // The attachment name is the mobile number followed by ".html.pdf", which has to match
            // the name PdfGenerateClass gives its output.
            string pdfPath = Path.Combine(currentDirectory, "wwwroot", "Treatment",
                treatment.Patient.MOBILE + ".html.pdf");
            var mail = treatment.Patient.EMAIL;
            var setting = _dAccess.getSetting();
            // The SMTP host and port come from settings, falling back to built-in defaults (port
            // 587) when they are unset.
            dynamic emailSetting = new
            {
                Server = new
                {
                    EmailId = "clinic-mailbox@mail.example",
                    Password = "<smtp-password>",
                    SMTP = setting.SMTPServer ?? "smtp-mail.outlook.com",
                    Port = setting.SMTPPort ?? 587,
                }
            };

            var builder = new BodyBuilder();
            var message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse(emailSetting.Server.EmailId));
            message.Subject = "PRESCRIPTION BY SKIN CLINC";
            // The patient's EMAIL is parsed strictly, so a missing or malformed address throws
            // before anything is sent.
            message.To.Add(MailboxAddress.Parse(mail));

            builder.Attachments.Add(pdfPath);
            message.Body = builder.ToMessageBody();

            using (var client = new SmtpClient())
            {
                client.SslProtocols = System.Security.Authentication.SslProtocols.Tls12;
                // The boolean false passed to MailKit's Connect means no implicit TLS on connect,
                // with STARTTLS used when the server offers it, limited to TLS 1.2 by the line
                // above.
                client.Connect(emailSetting.Server.SMTP, emailSetting.Server.Port, false);

                // Note: since we don't have an OAuth2 token, disable
                // the XOAUTH2 authentication mechanism.
                client.AuthenticationMechanisms.Remove("XOAUTH2");


                // Note: only needed if the SMTP server requires authentication
                client.Authenticate(emailSetting.Server.EmailId, emailSetting.Server.Password);

                // Disconnect(true) sends QUIT before closing so the server ends the session
                // cleanly.
                client.Send(message);
                client.Disconnect(true);
            }
        }
    }
}
