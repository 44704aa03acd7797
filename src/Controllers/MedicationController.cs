/*
 * Serves the medication master. It lists medications and adds, edits or deletes a medication from
 * a JSON body holding a "mode" and a "data" property. Both actions delegate to the injected
 * medication data access and answer 400 with the exception message on failure. Each save request
 * ends with an activity log entry, which carries field audits only for edits.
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
    public class MedicationController : Controller
    {

        IMedicationDataAccess daMedication;

        public MedicationController(IMedicationDataAccess _daMedication)
        {
            daMedication = _daMedication;
        }


        [HttpGet, Authorize, Route("api/GetMedicationList")]
        public async Task<IActionResult> GetMedicationList()
        {

            try
            {
                //Get collection from database
                var medications = await daMedication.GetMedicationList();
                // The list is serialized here with Newtonsoft defaults, so the response carries
                // that string rather than the list object.
                var res = JsonConvert.SerializeObject(medications);
                return Ok(res);
            }
            catch (Exception ex)
            {
                return BadRequest(new FunctionResponse { status = "error", result = ex.Message });

            }
        }




        [HttpPost, Authorize, Route("api/SaveMedication")]
        public async Task<IActionResult> SaveMedication([FromBody] dynamic param)
        {
            try
            {
                List<SpaAudit> audits = null;
                var input = param as JObject;
                var dataToken = input.GetValue("data");
                var serializerSettings = new JsonSerializerSettings();
                // JSON nulls are skipped, so those Medication properties keep their defaults.
                serializerSettings.NullValueHandling = NullValueHandling.Ignore;
                string? mode = input.GetValue("mode").ToString();
                var medication = JsonConvert.DeserializeObject<Medication>(dataToken.ToString(), serializerSettings);
                var user = new ConnectingUser { user = User.Identity.Name };
                if (user == null)
                {
                    return BadRequest(new FunctionResponse { status = "error", result = "Authorization Failed" });
                }
                medication.UserId = user.user;
                // Modes must match exactly "add", "edit" or "delete". Any other value writes
                // nothing but still reaches the activity log.
                if (mode == "add") { await daMedication.SaveMedication(medication); }
                else if (mode == "edit")
                {
                    // The stored medication is read before the update so that GetAudits can
                    // compare old and new values.
                    var oldvalue = await daMedication.GetMedication(medication.MEDICATIONID);
                    audits = daMedication.GetAudits(oldvalue, medication);
                    await daMedication.UpdateMedication(medication);
                }
                else if (mode == "delete") { await daMedication.DeleteMedication(medication); }
                // audits is non-null only after an edit.
                await daMedication.SetUserActivityLog(user.user, mode, "Medication Master", $"{medication.DESCRIPTION}({medication.MEDICATIONID})", medication, audits);
                return Ok(new FunctionResponse { status = "ok" });
            }
            catch (Exception ex)
            {
                return BadRequest(new FunctionResponse { status = "error", result = ex.Message });

            }
        }



    }
}
