/*
 * Serves customer reads and customer maintenance through an ICustomerDataAccess chosen for each
 * request from the caller's "LoyaltyEnabled" claim. The read endpoints serialize their results
 * with Newtonsoft into a JSON string before returning it. SaveCustomer reads the stored customer
 * first, then deletes, inserts or updates, and writes a user activity log entry in every mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
using Microsoft.AspNetCore.Http;

namespace SPA_API.Controllers
{   
    public class CustomerController : Controller
{   
    private readonly ICustomerDataAccess daCustomer;
    public CustomerController(Startup.CustomerResolver serviceResolver, IHttpContextAccessor contextAccessor)
    {   
        // Controllers are built per request, so the claim reflects the current caller; a missing
        // claim selects the resolver key "1".
        var LoyaltyEnabled = contextAccessor.HttpContext.User.Claims.FirstOrDefault(x=>x.Type.Equals("LoyaltyEnabled"))?.Value??"1";
        this.daCustomer = serviceResolver(LoyaltyEnabled);
    }


    [HttpGet, Authorize]
    [Route("api/GetCustomer")]
    public async Task<IActionResult> GetCustomer(string id){
        try{
            Customer customer=await daCustomer.GetCustomer(id);
            return new OkObjectResult(JsonConvert.SerializeObject(customer));
        }catch(Exception ex){
            return new BadRequestObjectResult(new FunctionResponse{status="error",result=ex.Message});
        }
    }

    [HttpGet, Authorize]
    [Route("api/GetCustomerList")]
    public async Task<IActionResult> GetCustomerList(){
        try{
            var customers = await daCustomer.GetCustomers();
            return new OkObjectResult(JsonConvert.SerializeObject(customers));
        }catch(Exception ex){
            return new BadRequestObjectResult(new FunctionResponse{status="error",result=ex.Message});
        }
    }
    
    [HttpGet, Authorize]
    [Route("api/GetCustomerListMin")]
    public async Task<IActionResult> GetCustomerListMin(){
        try{
            var customers = await daCustomer.GetCustomers();
            // Cuts the full list down to id, name, mobile and barcode for lightweight pickers.
            var mincustomers = customers.Select(x=>new {x.CUSID,x.NAME,x.MOBILE,x.BARCODE});
            return new OkObjectResult(JsonConvert.SerializeObject(mincustomers));
        }catch(Exception ex){
            return new BadRequestObjectResult(new FunctionResponse{status="error",result=ex.Message});
        }
    }
    
    [HttpGet, Authorize]
    [Route("api/GetCustomerListPaged")]
    public async Task<IActionResult> GetCustomerList([FromQuery] int currentPage, [FromQuery] int maxResultCount, [FromQuery] string NAME_Like, [FromQuery] string MOBILE_Like){

        try{
            var customers = await daCustomer.GetCustomers(currentPage , maxResultCount, NAME_Like,  MOBILE_Like);
            return new OkObjectResult(JsonConvert.SerializeObject(customers));
        }catch(Exception ex){
            return new BadRequestObjectResult(new FunctionResponse{status="error",result=ex.Message});
        }
    }

    /// <summary>
    /// Expects {mode, data}. Mode "delete" deletes; otherwise an empty CUSID inserts and a present
    /// CUSID updates with audits.
    /// </summary>
    [HttpPost, Authorize]
    [Route("api/SaveCustomer")]
    public async Task<IActionResult> SaveCustomer([FromBody] Object param){
        try{
           
            List<SpaAudit> audits = null;
            var jObj = param as JObject;
            var data = jObj.GetValue("data");
            JsonSerializerSettings settings = new JsonSerializerSettings(); 
             settings.NullValueHandling = NullValueHandling.Ignore;
            
            
            string mode = jObj.GetValue("mode").ToString();
            Customer customer = JsonConvert.DeserializeObject<Customer>(data.ToString(), settings);
            
            var user = new ConnectingUser{user  = User.Identity.Name};
            if(user  == null){
                return new BadRequestObjectResult(new FunctionResponse{status="error",result="Authorization Failed"});
            }
            customer.UserId = user.user;
            // Both dates are re-tagged as UTC without converting their clock values.
            customer.REGDATE = DateTime.SpecifyKind(customer.REGDATE, DateTimeKind.Utc);
            customer.DOB = DateTime.SpecifyKind(customer.DOB, DateTimeKind.Utc);
            // A missing CUSID is passed as an empty string, so the lookup always gets a non-null
            // key; the result is read before any write so it holds the old values.
            var unModCustomer = await daCustomer.GetCustomer(customer.CUSID??"");
            if (mode == "delete") {
                await daCustomer.DeleteCustomer(customer); 
            }else if (string.IsNullOrEmpty(customer.CUSID)) {
                await daCustomer.SaveCustomer(customer);
            }
            else
            {
                audits = daCustomer.GetAudits(unModCustomer, customer);

                await daCustomer.UpdateCustomer(customer);
            }

            // Runs for every mode. For a new customer the text uses CUSID as it stands after
            // SaveCustomer returns.
            await daCustomer.SetUserActivityLog(user.user, mode, "Customer Master", customer.NAME+"("+customer.CUSID+")",unModCustomer,audits);
            
            return new OkObjectResult(new FunctionResponse{status="ok",result=customer});
        }
        catch (Exception ex)
        {
            return new BadRequestObjectResult(new FunctionResponse{status="error",result=ex.Message});
        }
    }
    [HttpGet, Authorize]
    [Route("api/getMaxCustomerid")]
    public async Task<IActionResult> MaxCustomerID(){
        try{
           
           // The data layer's maxPatientid value is returned unchanged as the result.
           int maxcustomerId=await daCustomer.maxPatientid();
            
            return new OkObjectResult(new FunctionResponse{status="ok",result=maxcustomerId});
        }
        catch (Exception ex)
        {
            return new BadRequestObjectResult(new FunctionResponse{status="error",result=ex.Message});
        }
    }
}
}
