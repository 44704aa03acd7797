/*
 * Reports the SMS account's remaining credit through one authorized GET endpoint. getSmsCredit
 * reads the settings from DAccess. When SMS is disabled it returns an ok response with a null
 * result. Otherwise it builds the credit URL from the configured base address, or the default
 * host, plus the token, and passes it to HttpGET, which deserializes the JSON reply into the
 * requested type. HttpGET rethrows every failure as a plain Exception carrying a message, and
 * getSmsCredit turns that into a 400 response with the message.
 */
using BelneRa.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SPA_API.DataAccess;
using SPA_API.Models;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace SPA_API.Controllers
{
    public class SMSController : Controller
    {
        private readonly ILogger _logger;
        private readonly DAccess _dAccess;
        public SMSController(DAccess dAccess, ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<ScheduleController>();
            _dAccess = dAccess;
        }

        [Route("api/getSmsCredit")]
        [HttpGet]
        [Authorize]
        public async Task<IActionResult> getSmsCredit()
        {
            try
            {
                Settings Setting = _dAccess.getSetting();
                if (!Setting.EnableSMS)
                {
                    return Ok(new FunctionResponse() { status = "ok", result = null });
                }
                string url = (Setting.SMSUrl ?? "https://api.sparrowsms.com") + "/v2/credit/?token=" + Setting.SMSToken;
                // Only the part before '?' is logged, so the token is not written to the log.
                _logger.LogInformation(url.Split('?')[0]);
                SmsCredit result = await HttpGET<SmsCredit>(url);
                return Ok(new FunctionResponse() { status = "ok", result = result });
            }
            catch (Exception e)
            {
                return BadRequest(new FunctionResponse() { status = "error", result = e.GetBaseException().Message });
            }

        }

        private async Task<T> HttpGET<T>(string url)
        {
            try
            {
                Console.WriteLine("Get Request: " + url.Split('?')[0]);
                HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
                req.Method = "GET";
                // Timeout is in milliseconds, so this is 500 seconds.
                req.Timeout = 500000;
                using HttpWebResponse webResp = await req.GetResponseAsync() as HttpWebResponse;

                // Error statuses already raise WebException. This branch turns any other non-200
                // status, such as 204, into an exception with the code and description, which the
                // general catch below logs and rethrows.
                if (webResp.StatusCode == HttpStatusCode.OK)
                {
                    string resp = await new StreamReader(webResp.GetResponseStream()).ReadToEndAsync();
                    return JsonConvert.DeserializeObject<T>(resp);
                }
                else
                {
                    throw new Exception(webResp.StatusCode.ToString() + " : " + webResp.StatusDescription);
                }
            }
            catch (WebException e)
            {
                string exceptionMsg;
                // ProtocolError means the server answered with an error status, so its body
                // becomes the message and the caller sees the provider's error text instead of the
                // generic WebException text.
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    exceptionMsg = new StreamReader(e.Response.GetResponseStream()).ReadToEnd();
                }

                else
                {
                    exceptionMsg = e.GetBaseException().Message;
                }
                _logger.LogError(string.Format("WebException [{0}]: ", url.Split('?')[0]) + e.GetBaseException().Message);
                throw new Exception(exceptionMsg);
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException().Message);
                throw new Exception(e.GetBaseException().Message);
            }
            finally
            {
                GC.Collect();
            }
        }
    }
}
