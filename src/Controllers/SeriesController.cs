/*
 * Exposes authorized endpoints for the series master and for series sales, all delegating to
 * ISeriesDataAccess. The read endpoints return their data serialized to a string by JsonConvert.
 * The write endpoints take a JSON body with "mode" and "data" members, deserialize data while
 * ignoring nulls, stamp the caller's identity name as UserId, and then call the data layer. Any
 * exception becomes a 400 FunctionResponse carrying its message. Sales post a bill first and store
 * the sale only under the transaction id that billing returns, and cancellation likewise updates
 * the sale only after billing is cancelled.
 */
using BelneRa.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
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
    public class SeriesController : Controller
    {
        ISeriesDataAccess daSeries;
        public SeriesController(ISeriesDataAccess _daSeries)
        {
            this.daSeries = _daSeries;
        }

        [Authorize]
        [HttpGet, Route("api/GetSeriesList")]
        public async Task<IActionResult> GetSeriesList()
        {
            try
            {
                var data = await daSeries.GetSerieses();
                // The data is serialized here with Newtonsoft, and the resulting string is passed
                // to the result.
                return new OkObjectResult(JsonConvert.SerializeObject(data));
            }
            catch (Exception e)
            {
                return new BadRequestObjectResult(new FunctionResponse() { status = "error", result = e.Message });
            }
        }

        [Authorize]
        [HttpGet, Route("api/GetSeriesItemList")]
        public async Task<IActionResult> GetSeriesItemList()
        {
            try
            {
                // GetItems is called with the fixed argument "11". ServiceController's GetItemList
                // uses "10" in the same way.
                var data = await daSeries.GetItems("11");
                return new OkObjectResult(JsonConvert.SerializeObject(data));
            }
            catch (Exception e)
            {
                return new BadRequestObjectResult(new FunctionResponse() { status = "error", result = e.Message });
            }
        }

        [Authorize]
        [HttpPost, Route("api/SaveSeries")]
        public async Task<IActionResult> SaveSeries([FromBody] Object param)
        {
            try
            {
                List<SpaAudit> audits = null;
                // A body that is not a JSON object gives null here. The next call then throws, and
                // the catch returns a 400. The same happens when "data" or "mode" is missing.
                var req = param as JObject;
                var modelJson = req.GetValue("data");
                // With NullValueHandling.Ignore, a null property in data leaves the matching
                // Series property at its default instead of setting it to null.
                var settings = new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore
                };
                string mode = req.GetValue("mode").ToString();
                var Series = JsonConvert.DeserializeObject<Series>(modelJson.ToString(), settings);
                var user = new ConnectingUser() { user = User.Identity.Name };
                if (user == null)
                {
                    return new BadRequestObjectResult(new FunctionResponse() { status = "error", result = "Authorization Failed" });
                }

                Series.UserId = user.user;
                // "delete" is matched case-sensitively, while "add" is matched ignoring case. Any
                // other mode, including "Delete", takes the update path.
                if (mode == "delete")
                {
                    // Delete, save and update run synchronously, so their failures reach this
                    // catch before the activity log is written.
                    daSeries.DeleteSeries(Series);
                }
                else if (mode.Equals("add", StringComparison.CurrentCultureIgnoreCase))
                {
                    daSeries.SaveSeries(Series);
                }
                else
                {
                    // The stored series is read by MappingCode before UpdateSeries, so GetAudits
                    // compares the values as they were against the incoming ones.
                    var oldSeries = await daSeries.GetSeries(Series.MappingCode);
                    audits = daSeries.GetAudits(oldSeries, Series);
                    daSeries.UpdateSeries(Series);
                }
                // audits stays null for add and delete. The description is the name followed by
                // the service id in brackets, for example SeriesName "Yoga" with ServiceId 3 gives
                // "Yoga(3)".
                await daSeries.SetUserActivityLog(user.user, mode, "Series Master", String.Format("{0}({1})", Series.SeriesName, Series.ServiceId), Series, audits);
                return new OkObjectResult(new FunctionResponse() { status = "ok" });
            }
            catch (Exception e)
            {
                return new BadRequestObjectResult(new FunctionResponse() { status = "error", result = e.Message });
            }
        }
        #region Series Sale
        [Authorize]
        [HttpGet, Route("api/GetSeriesSalesList")]
        public async Task<IActionResult> GetSeriesSalesList()
        {
            try
            {
                // GetSeriesSalesList runs synchronously, so its list is serialized directly.
                var data = daSeries.GetSeriesSalesList();
                return new OkObjectResult(JsonConvert.SerializeObject(data));
            }
            catch (Exception e)
            {
                return new BadRequestObjectResult(new FunctionResponse() { status = "error", result = e.Message });
            }
        }

        [Authorize]
        [HttpPost, Route("api/SaveSeriesSale")]
        public async Task<IActionResult> SaveSeriesSale([FromBody] Object param)
        {
            try
            {
                var req = param as JObject;
                var modelJson = req.GetValue("data");
                var settings = new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore
                };
                string mode = req.GetValue("mode").ToString();
                var seriesSale = JsonConvert.DeserializeObject<SeriesSales>(modelJson.ToString(), settings);
                var user = new ConnectingUser() { user = User.Identity.Name };
                if (user == null)
                {
                    return new BadRequestObjectResult(new FunctionResponse() { status = "error", result = "Authorization Failed" });
                }

                // SaveBillingInfo answers with a string. A numeric string is the new transaction
                // id, for example "1042" gives TranId 1042. Any other text is treated as an error
                // message and returned as a 400 without storing the sale.
                int tranId = 0;
                seriesSale.UserId = user.user;
                // The transaction date is set to today's server date at midnight, replacing any
                // date sent by the client.
                seriesSale.TrnDate = DateTime.Today;
                var res = await daSeries.SaveBillingInfo(seriesSale);
                if (!int.TryParse(res,out tranId))
                {
                    return new BadRequestObjectResult(new FunctionResponse() { status = "error", result = res });
                }
                
                seriesSale.TranId = tranId;
                // Runs synchronously: if storing the sale fails, the error is returned, although
                // the bill above is already posted.
                daSeries.SaveSeriesSale(seriesSale);
                return new OkObjectResult(new FunctionResponse() { status = "ok" });
            }
            catch (Exception e)
            {
                return new BadRequestObjectResult(new FunctionResponse() { status = "error", result = e.Message });
            }
        }

        [Authorize]
        [HttpPost, Route("api/CancelSeriesSale")]
        public async Task<IActionResult> CancelSeriesSale([FromBody] Object param)
        {
            try
            {
                var req = param as JObject;
                var modelJson = req.GetValue("data");
                var settings = new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore
                };
                string mode = req.GetValue("mode").ToString();
                var seriesSale = JsonConvert.DeserializeObject<SeriesSales>(modelJson.ToString(), settings);
                var user = new ConnectingUser() { user = User.Identity.Name };
                if (user == null)
                {
                    return new BadRequestObjectResult(new FunctionResponse() { status = "error", result = "Authorization Failed" });
                }
                
                // CancelBilling signals success with exactly "ok". Any other text is returned as
                // the error, and the sale is left unchanged.
                var res= await daSeries.CancelBilling(seriesSale.TranId);
                if(res!="ok")
                {
                    return new BadRequestObjectResult(new FunctionResponse() { status = "error", result = res });
                }

                // The sale is marked cancelled only after billing cancellation has succeeded.
                seriesSale.Cancelled = true;
                // Runs synchronously, so a failed update is returned as an error, although billing
                // has already been cancelled.
                daSeries.UpdateSeriesSale(seriesSale);
                return new OkObjectResult(new FunctionResponse() { status = "ok" });
            }
            catch (Exception e)
            {
                return new BadRequestObjectResult(new FunctionResponse() { status = "error", result = e.Message });
            }
        }
        #endregion
    }
}
