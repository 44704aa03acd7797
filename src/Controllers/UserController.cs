/*
 * Exposes authorized HTTP endpoints for reading and changing users and roles, each delegating to
 * the injected IAuthService. Reads await one service call and return 200 with the result, while
 * any exception becomes a 400 carrying a FunctionResponse with status "error" and the exception
 * text. The two save endpoints take a JSON body with a "mode" string and a "data" object. They
 * stamp the caller's identity name into UpdatedBy, dispatch to a delete, add or edit service call,
 * and then write an activity log entry, attaching field audits only for edits.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using SPA_API.Models;
using SPA_API.Interface.IDataAccessLayer;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Cors;
using BelneRa.Models;
using Microsoft.AspNetCore.Authorization;
using IMSExtentionLibrary;
using BelneRa.Helper;
using System.Data.SqlClient;

namespace SPA_API.Controllers
{
    /// <summary>
    /// Every action carries its own absolute "api/..." route and requires an authenticated caller.
    /// </summary>
    public class UserController : Controller
    {
        /// <summary>
        /// dependency interface
        /// </summary>
        IAuthService da;
        // Dependency

        public UserController(IAuthService _da) { da = _da; }

        #region method

        // GET: api/getUserList
        [HttpGet]
        [Authorize]
        [Route("api/getUserList")]
        public async Task<IActionResult> GetUserList()
        {
            try
            {
                var res = await da.GetUsers();
                return Ok(res);
            }
            catch (Exception ex)
            {
                return BadRequest(new FunctionResponse { status="error",result = ex.Message});

            }
        }

        [HttpGet]
        [Authorize]
        [Route("api/getUser/{id}")]
        public async Task<IActionResult> GetUser(string id)
        {
            try
            {
                // The password is blanked before serialization so it never leaves the endpoint; a
                // missing user serializes to the JSON text "null" and still returns 200.
                User model = await da.GetUser(id);
                if (model != null)
                    model.Password = string.Empty;
                return new OkObjectResult(JsonConvert.SerializeObject(model));
            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse { status="error",result = ex.Message});

            }
        }

        [HttpPost]
        [Authorize]
        [Route("api/saveuser")]
        public async Task<IActionResult> saveuser([FromBody] object param)
        {
            try
            {
                List<SpaAudit> audits = null;
                // If the body is not a JObject, obj is null and the next GetValue throws, which
                // the catch turns into a 400.
                var obj = param as JObject;

                var parameters = obj.GetValue("data");
                var settings = new JsonSerializerSettings();
                settings.NullValueHandling = NullValueHandling.Ignore;
                // A body without "mode" makes GetValue return null, so ToString throws and the
                // request ends as a 400.
                var mode = obj.GetValue("mode").ToString();

                // Null JSON values are skipped, so those User properties keep their defaults
                // instead of being set to null.
                User user = JsonConvert.DeserializeObject<User>(parameters.ToString(), settings);
                var currentuser = new ConnectingUser() { user = User.Identity.Name };
                if (currentuser == null)
                {
                    return new BadRequestObjectResult(new FunctionResponse { status="error",result = "Authorization Failed"});
                }

                // The acting user comes from the authenticated identity, not from the submitted
                // data.
                user.UpdatedBy = currentuser.user;

                // A mode other than delete, add or edit calls no service method but still reaches
                // the activity log and returns status "ok".
                if (mode == "delete")
                {
                    await da.DeleteUser(user);
                }
                else if (mode == "add")
                {
                    await da.SaveUser(user);
                }
                else if (mode == "edit")
                {
                    var prevUser = await da.GetUser(user.UserId);
                    // Audits compare the stored user with the incoming one before the password is
                    // filled in below, so they see the password exactly as it was submitted.
                    audits = da.GetAudits(prevUser, user, "");

                    // An edit that sends no password keeps the stored one: that value is passed
                    // through ImsHelper.Decrypt and then given to UpdateUser.
                    if (string.IsNullOrEmpty(user.Password))
                    {
                        user.Password = ImsHelper.Decrypt(prevUser.Password, "PASSWORD_ENCRYPTION_KEY");
                    }
                    await da.UpdateUser(user);

                }
                // The log subject joins name and id, so Name "Admin" with UserId "u1" is logged as
                // "Admin(u1)"; audits stay null except in edit mode.
                await da.SetUserActivityLog(currentuser.user,mode,"User Management", user.Name + "("+ user.UserId +")", user, audits);

                return new OkObjectResult(new FunctionResponse { status="ok"});

            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse { status="error",result = ex.Message});

            }

        }

        // GET: api/getFormPreference/{id}
        [HttpGet]
        [Authorize]
        [Route("api/getFormPreference/{id}")]
        public async Task<IActionResult> getFormPreference(string id)
        {

            try
            {
                return Ok(await da.getFormPreference(id));
            }
            catch (Exception ex)
            {
                // GetBaseException reports the innermost exception's message, unlike the other
                // handlers, which report the outer one.
                return BadRequest(new FunctionResponse { status="error",result = ex.GetBaseException().Message});
            }

        }


        [HttpGet]
        [Authorize]
        [Route("api/getRoleNames")]
        public async Task<IActionResult> getRoleNames()
        {
            try
            {
                var res = await da.getRoleNames();
                return Ok(res);
            }
            catch (Exception ex)
            {
                return BadRequest(new FunctionResponse { status="error",result = ex.GetBaseException().Message});

            }
        }

        [HttpGet]
        [Authorize]
        [Route("api/getUserRole/{role}")]
        public async Task<IActionResult> GetUserRole(string role)
        {
            try
            {
               // The role is looked up by its name taken from the route segment.
               Role res = await da.getUserRole(role);
                return Ok(res);
            }
            catch (Exception ex)
            {
                return BadRequest(new FunctionResponse { status="error",result = ex.Message});

            }

        }

        [HttpPost]
        [Authorize]
        [Route("api/saveRole")]
        public async Task<IActionResult> saveRole([FromBody] object param)
        {
            try
            {
                List<SpaAudit> audits = null;
                var obj = param as JObject;

                var parameters = obj.GetValue("data");
                var settings = new JsonSerializerSettings();
                settings.NullValueHandling = NullValueHandling.Ignore;
                var mode = obj.GetValue("mode").ToString();

                Role role = JsonConvert.DeserializeObject<Role>(parameters.ToString(), settings);
                var currentuser = new ConnectingUser() { user = this.User.Identity.Name };
                if (currentuser == null)
                {
                    return new BadRequestObjectResult(new FunctionResponse { status="error",result = "Authorization Failed"});
                }

                role.UpdatedBy = currentuser.user;

                if (mode == "delete")
                {
                    await da.DeleteRole(role);
                }
                else if (mode == "add")
                {
                    await da.SaveRole(role);
                }
                else if (mode == "edit")
                {
                    // The previous role is fetched by its role name, the same lookup GetUserRole
                    // uses, so an edit must keep the name unchanged to be compared against the
                    // stored record.
                    var prevRole = await da.getUserRole(role.role);
                    audits = da.GetAudits(prevRole, role, "");
                    await da.UpdateRole(role);

                }
                // A role with no name is logged with an empty subject rather than null.
                await da.SetUserActivityLog(currentuser.user,mode,"Roles", role.role ?? "", role, audits);

                return new OkObjectResult(new FunctionResponse { status="ok"});

            }
            catch (Exception ex)
            {
                return new BadRequestObjectResult(new FunctionResponse { status="error",result = ex.Message});

            }

        }

        #endregion

    }
}
