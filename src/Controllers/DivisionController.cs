/*
 * Builds division outlet data for the client. GetOutlet loads every branch from BranchDataAccess
 * and hands the list to IPosDataAccess.GetDivisionOutlet, which produces the response. Any failure
 * is reported with the innermost exception's message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using SPA_API.Models;
using BelneRa.Models;
using SPA_API.DataAccess;
using SPA_API.Interface.IDataAccessLayer;

namespace SPA_API.Controllers
{
    public class DivisionController : ControllerBase
    {

        private readonly IPosDataAccess posDataAccess;
        private readonly BranchDataAccess branchDataAccess;
        public DivisionController(IPosDataAccess posDataAccess, IHttpContextAccessor contextAccessor, BranchDataAccess branchDataAccess)
        {
            this.posDataAccess = posDataAccess;
            this.branchDataAccess = branchDataAccess;
        }

       

        /// <summary>
        /// The route has no Authorize attribute, unlike the other controllers here.
        /// </summary>
        [HttpGet]
        [Route("api/GetOutlet")]
        public async Task<IActionResult> GetOutlet(){
            try{
                var outlets = await branchDataAccess.GetBranches();
                // ToList materializes the branches before they reach the POS data layer.
                var data = await posDataAccess.GetDivisionOutlet(outlets.ToList());
                return Ok(data);
            }catch(Exception ex){
                return BadRequest(new FunctionResponse{status="error",result=ex.GetBaseException().Message});
            }
        }
        
        
  
    }
}
