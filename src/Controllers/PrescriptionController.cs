/*
 * Exposes two authorized endpoints over the prescription data layer: one returns every
 * prescription as a Newtonsoft-serialized string, the other applies an add, edit or delete chosen
 * by a mode field in the posted body. A save always runs in this order: deserialize data, stamp
 * the caller's identity name as UserId, run the chosen data call, then write an activity log
 * entry. Any exception becomes a 400 FunctionResponse with status "error" and its message.
 */
using IMSExtentionLibrary;
using BelneRa.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SPA_API.Controllers
{
    public class PrescriptionController : Controller
    {

        private IPrescriptionDataAccess daPrescription;

        public PrescriptionController(IPrescriptionDataAccess _daPrescription)
        {
            this.daPrescription = _daPrescription;
        }

        [HttpGet]
        [Authorize]
        [Route("api/GetPrescriptionList")]
        public async Task<IActionResult> GetPrescriptionList()
        {
            try
            {
                var dt = await daPrescription.GetPrescriptionList();
                return new OkObjectResult(JsonConvert.SerializeObject(dt));

            }
            catch (Exception e)
            {
                return new BadRequestObjectResult(new FunctionResponse
                {
                    status = "error",
                    result = e.Message
                });
            }
        }

        

        [HttpPost]
        [Authorize]
        [Route("api/SavePrescription")]
        public async Task<IActionResult> SavePrescription([FromBody] Object param)
        {
            try
            {
                List<SpaAudit> audits = null;
                // The body is bound as object and cast; a body that is not a JSON object, or has
                // no data or mode, throws below and the catch answers with a 400.
                JObject obj = param as JObject;
                JToken data = obj.GetValue("data");
                JsonSerializerSettings settings = new JsonSerializerSettings();
                // With Ignore, null values in the incoming data leave the matching Prescription
                // properties at their defaults instead of setting them to null.
                settings.NullValueHandling = NullValueHandling.Ignore;

                string mode = obj.GetValue("mode").ToString();

                var Prescription = JsonConvert.DeserializeObject<Prescription>(data.ToString(), settings);
                ConnectingUser user = new ConnectingUser { user = this.User.Identity.Name };
                if (user == null)
                {
                    return new BadRequestObjectResult(new FunctionResponse
                    {
                        status = "error",
                        result = "Authorization Failed"
                    });
                }
                // Replaces any UserId sent by the client with the authenticated name.
                Prescription.UserId = user.user;
                if (mode == "add")
                {
                    await daPrescription.SavePrescription(Prescription);
                }
                else if (mode == "edit")
                {
                    // The stored record is read before UpdatePrescription so GetAudits compares
                    // the previous values with the incoming ones.
                    var oldData = await daPrescription.GetPrescription(Prescription.id);
                    audits = daPrescription.GetAudits(oldData, Prescription, "");
                    await daPrescription.UpdatePrescription(Prescription);
                }
                else if (mode == "delete")
                {
                    await daPrescription.DeletePrescription(Prescription);
                }



                // Reached for every mode value, including ones that match no branch; audits stay
                // null unless editing. The label is DESCA with the id in parentheses, e.g. "Cough
                // syrup(7)".
                await daPrescription.SetUserActivityLog(user.user, mode, "Prescription Master", $"{Prescription.DESCA}({Prescription.id})", Prescription, audits);

                return new OkObjectResult(new FunctionResponse
                {
                    status = "ok"
                });

            }
            catch (Exception e)
            {
                return new BadRequestObjectResult(new FunctionResponse
                {
                    status = "error",
                    result = e.Message
                });
            }
        }
    }
}
