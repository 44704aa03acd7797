/*
 * Serves the holiday master. It lists holidays, adds, edits or deletes a holiday from a JSON body
 * holding a "mode" and a "data" property, and checks whether an employee has a holiday over a date
 * and time range. Each action delegates to the injected holiday data access and answers 400 with
 * the exception message on failure. Every save request ends with an activity log entry, which
 * carries field audits only for edits.
 */
using AutoMapper;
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
    public class HolidayController : Controller
    {
        IHolidayDataAccess daHoliday;

        public HolidayController(IHolidayDataAccess _daHoliday)
        {
            daHoliday = _daHoliday;
        }


        [HttpGet, Authorize, Route("api/GetHolidayList")]
        public async Task<IActionResult> GetHolidayList()
        {

            try
            {
                //Get collection from database
                var holidays = await daHoliday.GetHolidayList();
                // The list is serialized here with Newtonsoft defaults, so the response carries
                // that string rather than the list object.
                var res = JsonConvert.SerializeObject(holidays);
                return Ok(res);
            }
            catch (Exception ex)
            {
                return BadRequest(new FunctionResponse { status = "error", result = ex.Message });

            }
        }



        [HttpPost, Authorize, Route("api/SaveHoliday")]
        public async Task<IActionResult> SaveHoliday([FromBody] dynamic param)
        {
            try
            {
                List<SpaAudit> audits = null;
                var input = param as JObject;
                var dataToken = input.GetValue("data");
                var serializerSettings = new JsonSerializerSettings();
                // JSON nulls are skipped, so those Holiday properties keep their defaults.
                serializerSettings.NullValueHandling = NullValueHandling.Ignore;
                string? mode = input.GetValue("mode").ToString();
                var holiday = JsonConvert.DeserializeObject<Holiday>(dataToken.ToString(), serializerSettings);
                var user = new ConnectingUser { user = User.Identity.Name };
                if (user == null)
                {
                    return BadRequest(new FunctionResponse { status = "error", result = "Authorization Failed" });
                }
                holiday.UserId = user.user;
                // Modes must match exactly "add", "edit" or "delete". Any other value writes
                // nothing, yet still reaches the activity log below.
                if (mode == "add") { await daHoliday.SaveHoliday(holiday); }
                else if (mode == "edit")
                {
                    // The stored holiday is read before the update so that GetAudits can compare
                    // old and new values.
                    var oldvalue = await daHoliday.GetHoliday(holiday.HOLIDAYID);
                    audits = daHoliday.GetAudits(oldvalue, holiday);
                    await daHoliday.UpdateHoliday(holiday);
                }
                else if (mode == "delete") { await daHoliday.DeleteHoliday(holiday); }
                // audits is non-null only after an edit.
                await daHoliday.SetUserActivityLog(user.user, mode, "Holiday Master", $"{holiday.DESCRIPTION}({holiday.HOLIDAYID})", holiday, audits);
                return Ok(new FunctionResponse { status = "ok" });
            }
            catch (Exception ex)
            {
                return BadRequest(new FunctionResponse { status = "error", result = ex.Message });

            }
        }


        [HttpPost, Authorize, Route("api/checkHoliday")]
        public async Task<IActionResult> CheckHoliday([FromBody] CheckHoliday holiday)
        {
            try
            {
                // The data access returns a tuple and only its first item is sent back as the
                // result.
                var holidayPresent = await daHoliday.CheckEmployeeHoliday(holiday.Employee, holiday.DATE, holiday.StartTime, holiday.EndTime);
                return Ok(new FunctionResponse { status = "ok", result = holidayPresent.Item1 });
            }
            catch (Exception ex)
            {
                // GetBaseException reports the innermost exception's message rather than a
                // wrapper's.
                return BadRequest(new FunctionResponse { status = "error", result = ex.GetBaseException().Message });

            }
        }


    }
}
