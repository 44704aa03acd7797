/*
 * Returns only the products that no service is mapped to. GetProduct loads all products and all
 * services (GetServices with an empty string), group-joins each product Id to service MappingCode,
 * and keeps the products whose group is empty. Errors become a 400 FunctionResponse with the
 * exception message.
 */
using BelneRa.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SPA_API.Interface.IDataAccessLayer;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SPA_API.Controllers
{
    public class ProductController : ControllerBase
    {
        private readonly IPosDataAccess posDataAccess;
        private readonly IServiceDataAccess _serviceDataAccess;
        public ProductController(
            IPosDataAccess posDataAccess,
            IServiceDataAccess serviceDataAccess,
            IHttpContextAccessor contextAccessor)
        {
            this.posDataAccess = posDataAccess;
            _serviceDataAccess = serviceDataAccess;
        }


        [HttpGet]
        [Authorize]
        [Route("api/GetProduct")]
        public async Task<IActionResult> GetProduct()
        {
            try
            {
                var dt = await posDataAccess.GetProduct();
                var services = await _serviceDataAccess.GetServices(string.Empty);
                var productServices = from x in dt
                           join y in services on x.Id equals y.MappingCode into s
                           select new { Products = x, services = s };
                // Unmatched products get an empty group, so Count() == 0 selects them; for example
                // product P1 is dropped as soon as one service has MappingCode P1.
                var result = productServices.Where(x => x.services != null && x.services.Count() == 0).Select(x => x.Products);
                return Ok(result);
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
