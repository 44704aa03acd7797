/*
 * Drives a customer through check-in and check-out. GetAppointmentForCheckIn returns the
 * customer's open check-in for editing if there is one. Otherwise it turns today's pending
 * schedules into one row per non-add-on service, once the earliest start, shifted by a setting,
 * has been reached. SaveCheckIn creates, edits or deletes a check-in; a new one is linked back to
 * its schedules by setting STATUS to 1 and checkInId. The check-out endpoints read and save the
 * check-out that belongs to an open check-in. Edits and deletes read the stored record first so
 * the data layer can build audits and write the user activity log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SPA_API.Dtos;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;
using BelneRa.Models;
using System.Data.SqlClient;
using System.Data;
using System.Net.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using static IMSExtentionLibrary.Library;
using AutoMapper;
using Google.Apis.Auth;
using MongoDB.Bson;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Http.Features;
using System.Net;
using MimeKit;
using MimeKit.Text;
using Google.Apis.Gmail.v1;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Util.Store;
using Google.Apis.Services;
using Google.Apis.Upload;
using MailKit.Net.Smtp;

namespace SPA_API.Controllers
{
    [ApiController]
    public class CheckInController : ControllerBase
    {
        private IScheduleDataAccess daSchedule;
        private ICheckInDataAccess daCheckInDataAccess;
        public CheckInController(IScheduleDataAccess daSchedule, ICheckInDataAccess daCheckInDataAccess)
        {
            this.daSchedule = daSchedule;
            this.daCheckInDataAccess = daCheckInDataAccess;
        }
       
        /// <summary>
        /// Returns either status "edit" with the open check-in's services, or status "ok" with the
        /// appointment rows the client can check in.
        /// </summary>
        [HttpPost, Authorize]
        [Route("api/GetAppointmentForCheckIn")]
        public async Task<IActionResult> GetAppointmentForCheckIn([FromBody] JObject param){
            try{

                CheckIn checkIn = await daCheckInDataAccess.GetCustomerCheckIn(param.Value<string>("CUSID"));
                // An open check-in takes priority, so the client edits it instead of creating a
                // second one; its id is returned as RefNo.
                if(checkIn!=null){
                    return Ok(new FunctionResponse{status="edit",result =checkIn.Services,message ="Customer has already Checked - In.",RefNo =checkIn.checkInId.ToString()});
                }
                var schedules = await daSchedule.GetSchedules(param);
                // Read once per request and reused for every schedule in the filter below.
                int allowCheckInBefore = daSchedule.getSetting().AllowCheckInBefore;
                var list = schedules
                .Where(x=>{
                    // Only pending (STATUS 0) schedules count, and DATE must equal today at
                    // midnight, so a DATE that carries a time part never matches.
                    if(x.STATUS==0 && x.DATE==DateTime.Today){
                        // The earliest StartTime across the schedule's services plus the setting
                        // in minutes. For example, an earliest start of 10:00 with a setting of
                        // -15 gives 09:45, so the schedule qualifies from 09:45 on; a positive
                        // value delays it instead. A schedule with an empty service list makes Min
                        // throw, and the catch turns that into a BadRequest.
                        var givenTime =  x.DATE.Add(x.multipleServiceList.Min(b=>b.StartTime)).AddMinutes(allowCheckInBefore);
                        return givenTime<=DateTime.Now;
                    }
                    return false;
                })
                .SelectMany(x=>x.multipleServiceList, (x,y)=>new{x.ScheduleId,y})
                .Where(x=>!x.y.isAddOn)
                .ToList();

                // Copies the parent ScheduleId onto each service so that, once these rows come
                // back in a check-in, SaveCheckIn can find and mark the schedule.
                list.ForEach(x=>x.y.scheduleId=x.ScheduleId);

                // The projection is lazy and runs when the response is serialized. A null SERVICE,
                // EMPLOYEE or ROOM fails at that point, not inside this try block.
                var output = list.Select(x=>x.y).Select(x=>new CheckInDetailDto{
                    scheduleId = x.scheduleId,
                    service = new IdNameDtos<int>{id=x.SERVICE.SERVICEID,name=x.SERVICE.DESCRIPTION},
                    employee = new IdNameDtos<int>{id=x.EMPLOYEE.EMPLOYEEID,name=x.EMPLOYEE.NAME},
                    room = new IdNameDtos<string>{id=x.ROOM.ROOMNO,name=x.ROOM.DESCRIPTION},
                    startTime=x.STARTTIME,
                    endTime=x.ENDTIME
                    });
                return Ok(new FunctionResponse{status="ok",result=output});
            }catch(System.Exception ex){
                return BadRequest(new FunctionResponse{status="error", result=ex.Message});
            }
        }
        /// <summary>
        /// Expects a body shaped as {mode, data}. A checkInId of 0 creates a check-in; otherwise
        /// mode "delete" deletes it and any other mode updates it.
        /// </summary>
        [HttpPost, Authorize]
        [Route("api/SaveCheckIn")]
        public async Task<IActionResult> SaveCheckIn([FromBody] Object param){
            try
            {
                List<SpaAudit> audits = null;
                var jObj = param as JObject;
                var data = jObj.GetValue("data");
                // Null JSON values are skipped, so those CheckIn properties keep their default
                // values.
                JsonSerializerSettings settings = new JsonSerializerSettings(); 
                settings.NullValueHandling = NullValueHandling.Ignore;
                string mode = jObj.GetValue("mode").ToString();
                CheckIn checkIn = JsonConvert.DeserializeObject<CheckIn>(data.ToString(), settings);
                var existingCheckIn = await daCheckInDataAccess.GetCustomerCheckIn(checkIn.CUSTOMER.CUSID);
                // Only a different open check-in blocks the save, so re-saving the customer's own
                // check-in passes this check.
                if(existingCheckIn!=null && checkIn.checkInId!=existingCheckIn.checkInId){
                    return BadRequest(new FunctionResponse{status="error",result="Customer has already Checked - In."});
                }

                var user = new ConnectingUser{user  = User.Identity.Name};
                if(user  == null){
                    return new BadRequestObjectResult(new FunctionResponse{status="error",result="Authorization Failed"});
                }
                checkIn.userId = user.user;
                // SpecifyKind only re-tags the value as UTC; the clock value itself is not
                // converted.
                checkIn.date = DateTime.SpecifyKind(checkIn.date, DateTimeKind.Utc);
                // The time always comes from the server clock in 12-hour form, for example "02:05
                // PM", whatever the client sent.
                checkIn.time = DateTime.Now.ToString("hh:mm tt");
                if (checkIn.checkInId==0)
                {
                    // The schedule loop below reads checkIn.checkInId as it stands after this call
                    // returns.
                    await daCheckInDataAccess.SaveCheckIn(checkIn);
                    //mark the Appointment as checked-in
                    foreach (var service in checkIn.Services)
                    {
                        // Services with scheduleId 0 have no schedule to mark.
                        if(service.scheduleId==0) continue;
                        var schedule = await daSchedule.GetSchedule(service.scheduleId);
                        // STATUS 1 excludes the schedule from the STATUS==0 filter in
                        // GetAppointmentForCheckIn, so it is not offered again.
                        schedule.STATUS = 1;
                        schedule.checkInId = checkIn.checkInId;
                        await daSchedule.UpdateSchedule(schedule);
                    }
                }
                else
                {
                    // The stored version is read before any write, so the audit comparison and the
                    // log get the old values.
                    var unModCheckIn = await daCheckInDataAccess.GetCheckIn(checkIn.checkInId);
                    if (mode == "delete") {
                        await daCheckInDataAccess.DeleteCheckIn(checkIn); 
                    }
                    else
                    {
                        // Audits are built only for updates; a delete logs with audits left null.
                        audits = daCheckInDataAccess.GetAudits(unModCheckIn, checkIn);
                        await daCheckInDataAccess.UpdateCheckIn(checkIn);
                    }
                    // Only updates and deletes reach this log; new check-ins are not logged here.
                    await daCheckInDataAccess.SetUserActivityLog(user.user, mode, "Check - In", $"{checkIn.CUSTOMER.NAME}({checkIn.checkInId})",unModCheckIn,audits);
                }
                return new OkObjectResult(new FunctionResponse{status="ok",result=checkIn});
            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse{status="error",result=ex.Message});
            }
            
        }
        
        [HttpGet, Authorize]
        [Route("api/GetCheckIns")]
        public async Task<IActionResult> GetCheckIns(string BranchId){
            try{
                var outs = await daCheckInDataAccess.GetAllCheckIns(BranchId);
                return Ok(outs);
            }catch (Exception ex)
            {
                return BadRequest(new FunctionResponse{status="error",result=ex.Message});
            }
        }
        [HttpPost, Authorize]
        [Route("api/GetDataForCheckOut")]
        public async Task<IActionResult> GetDataForCheckOut([FromBody] JObject param){
            try{
                // Expects {data:{checkInId}}. A missing value converts to 0, and non-numeric text
                // throws a FormatException, which the catch reports.
                var checkInId = Convert.ToInt32(param.Value<JToken>("data").Value<string>("checkInId"));
                CheckOut checkOut = await daCheckInDataAccess.GetDataForCheckOut(checkInId);
                return Ok(new FunctionResponse{status="ok",result=checkOut});
            }catch (Exception ex)
            {
                // Reports the innermost exception's message instead of a wrapper's.
                return BadRequest(new FunctionResponse{status="error",result=ex.GetBaseException().Message});
            }
        }
        /// <summary>
        /// Same {mode, data} body as SaveCheckIn. Here "delete" is tested before the id, and the
        /// activity log is written for every mode, including a new check-out.
        /// </summary>
        [HttpPost, Authorize]
        [Route("api/SaveCheckOut")]
        public async Task<IActionResult> SaveCheckOut([FromBody] Object param){
            try
            {
                
                List<SpaAudit> audits = null;
                var jObj = param as JObject;
                string mode = jObj.Value<string>("mode");
                // ToObject uses default serializer settings, so unlike SaveCheckIn, JSON nulls are
                // applied.
                CheckOut checkOut = jObj.Value<JToken>("data").ToObject<CheckOut>();
                
                var existingCheckIn = await daCheckInDataAccess.GetCustomerCheckIn(checkOut.CUSTOMER.CUSID);
                // A check-out needs the customer to have an open check-in.
                if(existingCheckIn==null){
                    return BadRequest(new FunctionResponse{status="error",result="Customer has not Checked - In yet."});
                }

                var user = new ConnectingUser{user  = User.Identity.Name};
                if(user  == null){
                    return new BadRequestObjectResult(new FunctionResponse{status="error",result="Authorization Failed"});
                }
                checkOut.userId = user.user;
                checkOut.date = DateTime.SpecifyKind(checkOut.date, DateTimeKind.Utc);
                checkOut.time = DateTime.Now.ToString("hh:mm tt");

                // For a new check-out this lookup runs with id 0.
                var unModCheckOut = await daCheckInDataAccess.GetCheckOut(checkOut.checkOutId);
                if (mode == "delete") {
                    await daCheckInDataAccess.DeleteCheckOut(checkOut); 
                }else if (checkOut.checkOutId==0) {
                    await daCheckInDataAccess.SaveCheckOut(checkOut);
                }
                else
                {
                    audits = daCheckInDataAccess.GetAudits(unModCheckOut, checkOut);
                    await daCheckInDataAccess.UpdateCheckOut(checkOut);
                }
                await daCheckInDataAccess.SetUserActivityLog(user.user, mode, "Check - Out", $"{checkOut.CUSTOMER.NAME}({checkOut.checkOutId})",unModCheckOut,audits);
                return new OkObjectResult(new FunctionResponse{status="ok",result=checkOut});
            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse{status="error",result=ex.Message});
            }
        }

    }
}
