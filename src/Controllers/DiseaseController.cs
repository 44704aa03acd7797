/*
 * Lists disease records and maintains them through IDiseaseDataAccess. SaveDisease acts on the
 * exact mode strings "add", "edit" and "delete". Any other mode changes nothing but still writes
 * an activity log entry.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SPA_API.DataAccess;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;
using System.Net.Http;
using static IMSExtentionLibrary.Library;
using System.Runtime.Serialization.Json;
using System.Data;
using BelneRa.Models;
using System.Data.SqlClient;
using AutoMapper;
using Google.Apis.Auth;
using MongoDB.Bson;
using Microsoft.AspNetCore.Authorization;

namespace SPA_API.Controllers
{  
    public class DiseaseController : Controller
{
    private IDiseaseDataAccess daDisease;
    public DiseaseController(IDiseaseDataAccess _daDisease)
    {
      daDisease =_daDisease;

    }
    [HttpGet,Authorize]
    [Route("api/GetDiseaseList")]
    public async Task<IActionResult> GetDiseaseList(){
        try{
            var diseases =await daDisease.GetDiseaseList();
            return new OkObjectResult(JsonConvert.SerializeObject(diseases));
        }catch(Exception ex){
            return new BadRequestObjectResult(new FunctionResponse{status="error",result=ex.Message});
        }
    }
     [HttpPost, Authorize]
    [Route("api/SaveDisease")]
    public async Task<IActionResult> SaveDisease([FromBody] Object param){
        try{
            // Filled only in "edit" mode; the other modes log with a null audit list.
            List<SpaAudit> audit = null;
            var jObj = param as JObject;
            var data = jObj.GetValue("data");
            JsonSerializerSettings settings = new JsonSerializerSettings(); 
            settings.NullValueHandling = NullValueHandling.Ignore;
            string mode = jObj.GetValue("mode").ToString();
            
            Disease disease = JsonConvert.DeserializeObject<Disease>(data.ToString(), settings);
            var user = new ConnectingUser{user = User.Identity.Name};
            if(user == null){
                return new BadRequestObjectResult(new FunctionResponse{status="error",result="Authorization Failed"});
            }
            disease.UserId = user.user;
            if (mode == "add") {

                await daDisease.SaveDisease(disease);
            }
            else if (mode == "edit") {
                // The stored record is read before the update so GetAudits can compare old values
                // with new ones.
                var unModDisease = await daDisease.GetDisease(disease.DISEASEID);
                  audit = daDisease.GetAudits(unModDisease, disease);
                
                await daDisease.UpdateDisease(disease);
            }
            else if (mode == "delete") {
                await daDisease.DeleteDisease(disease);
            }
             // The incoming disease, not the stored copy, is passed as the record argument.
             await daDisease.SetUserActivityLog(user.user, mode, "Disease Master", $"{disease.DESCRIPTION}({disease.DISEASEID})",disease,audit);

            // The response carries only the status, not the saved disease.
            return new OkObjectResult(new FunctionResponse{status="ok"});
        }
        catch (Exception ex)
        {
            return new BadRequestObjectResult(new FunctionResponse{status="error",result=ex.Message});
        }

    }
}
}
