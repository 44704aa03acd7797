/*
 * Serves service-master endpoints to authorized internal clients and app endpoints guarded by
 * ValidateExternalJwt. It reads and writes through IServiceDataAccess, takes prices from
 * IPosDataAccess, and uses AutoMapper to turn Service into ServiceDtos. SaveService follows the
 * mode/data body pattern: it deletes, adds when SERVICEID is 0, or otherwise updates with audits,
 * and then pushes a "service" clear-cache command to connected clients before writing the activity
 * log. The app list merges POS prices and images into the mapped DTOs and optionally wraps them
 * with page info. Failures become 400 responses carrying the exception message.
 */
using AutoMapper;
using BelneRa.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SPA_API.DataAccess;
using SPA_API.Dtos;
using SPA_API.Helper;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SPA_API.Controllers
{
    public class ServiceController : Controller
    {
        private readonly IServiceDataAccess daService;
        private readonly IPosDataAccess posDataAccess;
        private readonly IMapper _mapper;

        public ServiceController(IServiceDataAccess _daService,IPosDataAccess  posDataAccess, IMapper mapper)
        {
            _mapper = mapper;
            this.daService = _daService;
            this.posDataAccess = posDataAccess;
        }

        [Authorize]
        [HttpGet, Route("api/GetServiceList")]
        public async Task<IActionResult> GetServiceList(string BranchId)
        {
            try
            {
                var data = await daService.GetServices(BranchId);
                // Unlike GetItemList, the object is passed to Ok as is and serialized by the
                // response formatter.
                return Ok(data);
            }
            catch (Exception e)
            {
                return BadRequest(new FunctionResponse() { status = "error", result = e.Message });
            }
        }

        [Authorize]
        [HttpGet, Route("api/GetItemList")]
        public async Task<IActionResult> GetItemList()
        {
            try
            {
                var data = await daService.GetItems("10");
                return new OkObjectResult(JsonConvert.SerializeObject(data));
            }
            catch (Exception e)
            {
                return new BadRequestObjectResult(new FunctionResponse() { status = "error", result = e.Message });
            }
        }

        [Authorize]
        [HttpPost, Route("api/SaveService")]
        public async Task<IActionResult> SaveService([FromBody] Object param)
        {
            try
            {
                List<SpaAudit> audits = null;
                var req = param as JObject;
                var modelJson = req.GetValue("data");
                var settings = new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore
                };
                string mode = req.GetValue("mode").ToString();
                var service = JsonConvert.DeserializeObject<Service>(modelJson.ToString(), settings);


                var user = new ConnectingUser() { user = User.Identity.Name };
                if (user == null)
                {
                    return new BadRequestObjectResult(new FunctionResponse() { status = "error", result = "Authorization Failed" });
                }

                service.UserId = user.user;
                // Here add versus update is chosen by SERVICEID rather than by mode, so mode "add"
                // with SERVICEID 7 updates service 7. Only an exact "delete" deletes.
                if (mode == "delete")
                {
                    daService.DeleteService(service);
                }
                else if (service.SERVICEID == 0)
                {
                    daService.SaveService(service);
                }
                else
                {
                    // The stored service is read before UpdateService so the audits compare the
                    // previous values with the incoming ones.
                    var OldService = await daService.GetService(service.SERVICEID);
                    audits = daService.GetAudits(OldService, service);
                    daService.UpdateService(service);
                }

                // This is reached only when the write call above returned without throwing. The
                // call is not awaited, so the response does not wait for clients to be notified.
                EventsController.NotifyClientsAsync(new Notification<ClearCacheCommand>(
                    NotificationType.Command,
                    new ClearCacheCommand("clear-cache", "service")));
           
                await daService.SetUserActivityLog(user.user, mode, "Service Master", String.Format("{0}({1})", service.DESCRIPTION, service.SERVICEID), service, audits);
                return new OkObjectResult(new FunctionResponse() { status = "ok" });
            }
            catch (Exception e)
            {
                return new BadRequestObjectResult(new FunctionResponse() { status = "error", result = e.Message });
            }
        }

        [ValidateExternalJwt]
        [HttpGet, Route("api/GetServiceListForApp")]
        public async Task<IActionResult> GetServiceListForApp([FromQuery] string branchId, [FromQuery] int pageNo, [FromQuery] int pageSize,[FromQuery] string serviceName)
        {
            try
            {
                PagedResult<Service> result = await daService.GetServices(branchId,  pageNo,  pageSize,serviceName);
                Service[] services = result.data;
                // Prices and image paths come from the POS store, matched on MappingCode. Every
                // code asked for comes back, so a service with no POS entry gets mrp 0 and no
                // image.
                var priceDtl = await posDataAccess.GetProductDetails(branchId, services.Select(x=>x.MappingCode).ToArray());
                // The DTOs are mapped first and then matched back to their services by id ==
                // SERVICEID to receive the POS price and image.
                ServiceDtos[] response = _mapper.Map<ServiceDtos[]>(services);

                foreach (var item in services)
                {
                    var priceItem = priceDtl.FirstOrDefault(x => x.mcode == item.MappingCode);
                    var res = response.FirstOrDefault(x => x.id == item.SERVICEID);
                    res.mrp = priceItem.mrp;
                    res.imagePath = priceItem.imagePath;
                }
                // pageSize 0 returns the plain array without page info; otherwise the total is
                // read from the first element of result.total, which is empty when nothing matches.
                if (pageSize != 0)
                    return Ok(new PagedResponse<ServiceDtos> { data = response, pageInfo = new Page(pageNo, result.total.FirstOrDefault()?.count ?? 0, pageSize) });
                else
                    return Ok(response);
            }
            catch (Exception e)
            {
                return BadRequest(new FunctionResponse() { status = "error", result = e.Message });
            }
        }

        [ValidateExternalJwt]
        [HttpGet, Route("api/GetServiceOutlets")]
        public async Task<IActionResult> GetServiceOutlets([FromQuery] int serviceId)
        {
            try
            {
                Service result = await daService.GetService(serviceId);
                // An unknown serviceId gives a 404. Otherwise only the service's branches list is
                // returned.
                if (result == null)
                    return NotFound(new FunctionResponse() { status = "error", result = "Service not found." });
                return Ok(result.branches);
            }
            catch (Exception e)
            {
                return BadRequest(new FunctionResponse() { status = "error", result = e.Message });
            }
        }
    }
}
