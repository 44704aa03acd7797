/*
 * Issues and ends API sessions. Login checks credentials, builds a signed JWT, registers the
 * session in the shared app state and sets a refresh-token cookie. Refresh trades that cookie for
 * a new JWT and a new cookie. Logout removes the session keyed by the Authorization header.
 * GenerateToken, ipAddress and setTokenCookie are the helpers these endpoints share. The
 * constructor picks a customer data-access implementation from the caller's LoyaltyEnabled claim.
 */
using Google.Apis.Gmail.v1.Data;
using IMSExtentionLibrary;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using SPA_API.DataAccess;
using SPA_API.Interface;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;

namespace SPA_API.Controllers
{
    public class JwtController : Controller
    {
        private readonly ILogger _logger;
        private readonly JsonSerializerSettings _serializerSettings;
        private readonly IAppState _appState;
        private readonly IAuthService dAccess;
        private readonly ICustomerDataAccess _customer;
        private readonly IConfiguration _config;

        public JwtController(IConfiguration config, ILoggerFactory loggerFactory,
            IAppState appState, IAuthService da, Startup.CustomerResolver serviceResolver, IHttpContextAccessor contextAccessor)
        {
            try
            {
                // A caller without the claim, such as an anonymous login request, resolves with
                // "0". Tokens from GenerateToken always carry "1".
                var customerType = contextAccessor.HttpContext.User.Claims.FirstOrDefault(x => x.Type.Equals("LoyaltyEnabled"))?.Value ?? "0";
                _customer = serviceResolver(customerType);

                _config = config;
                _logger = loggerFactory.CreateLogger<JwtController>();
                // Indented formatting applies to every JSON string this controller builds itself.
                _serializerSettings = new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented
                };
                _appState = appState;
                dAccess = da;
            }
            catch (Exception)
            {

            }

        }

        [AllowAnonymous, HttpPost, Route("api/jwt")]
        public async Task<IActionResult> Get([FromBody] User applicationUser)
        {
            try
            {
                var user = await dAccess.GetLogin(applicationUser);
                if (user == null)
                {
                    // GetLogin yields null when the credentials do not match, which is answered
                    // with 401 rather than a thrown error.
                    return Unauthorized(new { status = "error", message = "Invalid username or password." });
                }

                var role = await dAccess.getUserRole(user.Role);
                // The password is cleared before the user is stored in app state and serialized
                // into the response.
                user.Password = String.Empty;
                var accessToken = GenerateToken(user);

                var setting = dAccess.getSetting();
                // The session is kept under the token as the client sends it back, so that logout
                // can end it.
                _appState.setUser(accessToken, user.UserId, user.Password, _config.GetSection("JwtIssuerOptions").GetValue<int>("Expires"), DateTime.Now, user, setting);

                // The body is a pre-serialized string holding the token, the user, its role and
                // the settings.
                var json = JsonConvert.SerializeObject(new { accessToken = accessToken, user = user, role = role, setting = setting }, _serializerSettings);

                // generate refresh token
                var refreshToken = await dAccess.GenerateRefreshToken(user.UserId, ipAddress());

                // add refresh token to cookie
                setTokenCookie(refreshToken.Token);

                return Ok(json);
            }
            catch (Exception ex)
            {
                return BadRequest(new { status = "error", result = ex.GetBaseException().Message });
            }
        }


        [HttpGet, Authorize, Route("api/logout")]
        public async Task<IActionResult> LogOut()
        {
            try
            {
                // The header value includes the "bearer " prefix that GenerateToken adds, so it
                // matches the key used at login.
                if (Request.Headers.TryGetValue("Authorization", out var token))
                {
                    if (_appState.removeUser(token))
                    {
                        var json = JsonConvert.SerializeObject(new { status = "ok", result = "Logged out" }, _serializerSettings);
                        return Ok(json);
                    }
                    return BadRequest(JsonConvert.SerializeObject(new { status = "error", result = "token not found" }, _serializerSettings));
                }
                return BadRequest(JsonConvert.SerializeObject(new { status = "error", result = "token not found" }, _serializerSettings));
            }
            catch (Exception ex)
            {
                var json = JsonConvert.SerializeObject(new { status = "error", result = ex.Message }, _serializerSettings);
                return BadRequest(json);
            }
        }


        [AllowAnonymous]
        [HttpPost("api/refreshToken")]
        public async Task<IActionResult> RefreshToken()
        {
            try
            {
                // The cookie is the one setTokenCookie writes. If it is absent or rejected,
                // RefreshToken's failure ends in the 400 below.
                var refreshToken = Request.Cookies["refreshToken"];
                var response = await dAccess.RefreshToken(refreshToken, ipAddress());
                var user = await dAccess.GetUser(response.UserId);
                var newToken = GenerateToken(user);
                // Registered as at login, so that logout can end this session too.
                user.Password = String.Empty;
                _appState.setUser(newToken, user.UserId, user.Password, _config.GetSection("JwtIssuerOptions").GetValue<int>("Expires"), DateTime.Now, user, dAccess.getSetting());

                // add refresh token to cookie
                setTokenCookie(response.Token);

                return Ok(new { status = "ok", token = newToken });
            }
            catch (Exception ex)
            {
                return BadRequest(new { status = "error", message = ex.GetBaseException().Message });
            }
        }


        string GenerateToken(User user)
        {
            // Name and NameIdentifier both hold UserId, which is what User.Identity.Name returns
            // in the other controllers.
            var claims = new[]
                        {
                    new Claim(ClaimTypes.NameIdentifier, user.UserId),
                    new Claim(ClaimTypes.Name, user.UserId),
                    new Claim(ClaimTypes.Role,user.Role),
                    new Claim("LoyaltyEnabled","1"),
                    new Claim("PosEnabled","1")
                    
                    
                  };


            // The HMAC-SHA512 signing key is the UTF-8 bytes of the AppSettings:Token setting.
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_config.GetSection("AppSettings:Token").Value));
            var creds = new SigningCredentials(key, SecurityAlgorithms.HmacSha512Signature);
            // Expires is in minutes and is the same value given to setUser; with 60, the token
            // lapses an hour after DateTime.Now.
            int tokenExpires = _config.GetSection("JwtIssuerOptions").GetValue<int>("Expires");
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(claims),
                Expires = DateTime.Now.AddMinutes(tokenExpires),
                SigningCredentials = creds
            };

            var tokenHandler = new JwtSecurityTokenHandler();

            var token = tokenHandler.CreateToken(tokenDescriptor);

            // The "bearer " prefix makes the string usable as the Authorization header value as
            // returned.
            return "bearer " + tokenHandler.WriteToken(token);
        }

        private string ipAddress()
        {
            if (Request.Headers.ContainsKey("X-Forwarded-For"))
            {
                // When a proxy sets X-Forwarded-For, its whole value is used, which can be a
                // comma-separated list of addresses.
                return Request.Headers["X-Forwarded-For"];
            }
            else
            {
                return HttpContext.Connection.RemoteIpAddress.MapToIPv4().ToString();

            }
        }

        private void setTokenCookie(string token)
        {
            // SameSite None lets the cookie travel on cross-site requests, and browsers accept
            // that only together with Secure. The seven-day lifetime is separate from the JWT's
            // lifetime.
            var cookieOptions = new CookieOptions
            {
                HttpOnly = true,
                Expires = DateTime.UtcNow.AddDays(7),
                SameSite = SameSiteMode.None,
                Secure = true
            };
            Response.Cookies.Append("refreshToken", token, cookieOptions);
        }
    }
}
