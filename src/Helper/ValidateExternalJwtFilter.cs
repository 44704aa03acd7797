/*
 * Authorizes a request by taking a bearer token from it and checking that token with the injected
 * IExternalJwtValidator. On success it replaces the request's user with one built from the token's
 * claims. A missing token, a failed validation or an exception ends the request with 401 by
 * setting context.Result, which stops the pipeline before the action runs.
 */
using Google.Apis.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace SPA_API.Helper
{
    public class ValidateExternalJwtFilter : IAsyncAuthorizationFilter
    {
        private readonly IExternalJwtValidator _jwtValidator;
        private readonly ILogger<ValidateExternalJwtFilter> _logger;

        public ValidateExternalJwtFilter(
            IExternalJwtValidator jwtValidator,
            ILogger<ValidateExternalJwtFilter> logger)
        {
            _jwtValidator = jwtValidator;
            _logger = logger;
        }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            try
            {
                // Extract token from Authorization header or query string
                var token = ExtractTokenFromRequest(context.HttpContext.Request);

                if (string.IsNullOrEmpty(token))
                {
                    _logger.LogWarning("No token found in request");
                    context.Result = new UnauthorizedResult();
                    return;
                }

                // Validate token
                var validationResult = await _jwtValidator.ValidateTokenAsync(token);

                if (!validationResult.IsValid)
                {
                    _logger.LogWarning("Invalid token: {Error}", validationResult.Error);
                    context.Result = new UnauthorizedResult();
                    return;
                }

                // Set user context
                var identity = new ClaimsIdentity(validationResult.Claims, "ExternalJwt");
                // Giving the new identity the authentication type ExternalJwt makes
                // IsAuthenticated true for the rest of the request.
                context.HttpContext.User = new ClaimsPrincipal(identity);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during external JWT validation");
                context.Result = new UnauthorizedResult();
            }
        }

        private string? ExtractTokenFromRequest(HttpRequest request)
        {
            // Try Authorization header first
            var authHeader = request.Headers["Authorization"].FirstOrDefault();
            // The prefix match ignores case and the remainder is trimmed; an empty token after the
            // prefix is rejected by the caller. A header with another scheme falls through to the
            // query string.
            if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return authHeader.Substring("Bearer ".Length).Trim();
            }

            // Try query string as fallback
            if (request.Query.TryGetValue("access_token", out var tokenValue))
            {
                // The StringValues converts to a single string, so several access_token values
                // arrive joined with commas.
                return tokenValue;
            }

            return null;
        }
    }
}
