/*
 * Serves report data and activity-log lookups, all behind authorization. GetReport reads a report
 * name (rName) and a parameter token (rParam) from the posted JSON and hands rParam unchanged to
 * one of eight data-layer report methods, returning the result as a Newtonsoft-serialized string.
 * GetForms and GetLogDetail return their data-layer results directly and, on failure, report the
 * innermost exception's message.
 */
using IMSExtentionLibrary;
using BelneRa.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SPA_API.Interface.IDataAccessLayer;
using System;
using System.Threading.Tasks;

namespace SPA_API.Controllers
{
    public class ReportController : Controller
    {

        private IReportDataAccess daReport;

        public ReportController(IReportDataAccess _daReport)
        {
            this.daReport = _daReport;
        }

        [HttpPost]
        [Authorize]
        [Route("api/GetReport")]
        public async Task<IActionResult> GetReport([FromBody] JObject param)
        {
            try
            {
                // rParam is passed on as it stands, null when the key is absent; its shape is left
                // to each report method.
                var rParam = param["rParam"];
                // A missing rName makes ToString throw on null, which the catch answers with a
                // 400.
                var reportName = param["rName"].ToString();

                // Names are matched exactly and case-sensitively; "followupreport" is all lower
                // case while the others are camel case, so "followUpReport" falls through to the
                // unknown-report branch.
                if (reportName == "customerReport")
                {
                    var dt = await daReport.GetCustomerReport(rParam);
                    return new OkObjectResult(JsonConvert.SerializeObject(dt));
                }
                else if (reportName == "employeeReport")
                {
                    var dt = await daReport.GetEmployeeReport(rParam);
                    return new OkObjectResult(JsonConvert.SerializeObject(dt));
                }
                else if (reportName == "roomReport")
                {
                    var dt = await daReport.GetRoomReport(rParam);
                    return new OkObjectResult(JsonConvert.SerializeObject(dt));
                }
                else if (reportName == "serviceReport")
                {
                    var dt = await daReport.GetServiceReport(rParam);
                    return new OkObjectResult(JsonConvert.SerializeObject(dt));
                }
                else if (reportName == "seriesReport")
                {
                    // The public name seriesReport maps to GetSeriesConsumeReport.
                    var dt = await daReport.GetSeriesConsumeReport(rParam);
                    return new OkObjectResult(JsonConvert.SerializeObject(dt));
                }
                else if (reportName == "followupreport")
                {
                    var dt = await daReport.GetFollowUpReport(rParam);
                    return new OkObjectResult(JsonConvert.SerializeObject(dt));
                }
                else if (reportName == "messageReport")
                {
                    var dt = await daReport.GetMessageReport(rParam);
                    return new OkObjectResult(JsonConvert.SerializeObject(dt));
                }
                else if (reportName == "activityLog")
                {
                    var dt = await daReport.GetActivityLog(rParam);
                    return new OkObjectResult(JsonConvert.SerializeObject(dt));
                }
                else
                {
                    // An unmatched name such as "salesReport" returns 400 with "Unknown report
                    // salesReport".
                    return new BadRequestObjectResult(new FunctionResponse { status = "error", result = "Unknown report " + reportName });
                }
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

        [HttpGet]
        [Authorize]
        [Route("api/GetForms")]

        public async Task<IActionResult> GetForms()
        {
            try
            {
                var result = await this.daReport.GetForms();
                // Returned as an object for MVC to format, unlike GetReport's pre-serialized
                // string.
                return this.Ok(result);

            }
            catch (Exception e)
            {
                // GetBaseException unwraps nested exceptions, so the message is that of the
                // innermost cause rather than a wrapper.
                return this.BadRequest(new { status = "error", result = e.GetBaseException().Message });
            }
        }


        [HttpGet]
        [Authorize]
        [Route("api/GetLogDetail")]

        public async Task<IActionResult> GetLogDetail(int logId)
        {
            try
            {
                // logId is bound from the query string; when absent it stays 0 and is still passed
                // to the data layer.
                var result = await this.daReport.GetActivityLogDetail(logId);
                return this.Ok(result);

            }
            catch (Exception e)
            {
                return this.BadRequest(new { status = "error", result = e.GetBaseException().Message });
            }
        }
    }
}
