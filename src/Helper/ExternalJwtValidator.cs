/*
 * Validates JWTs signed with a shared symmetric key, against settings bound from the ExternalJwt
 * configuration section. The constructor builds one set of validation parameters from the secret
 * and from the issuer and audience flags. Because the validator is registered as a singleton, that
 * set is built once and reused for every call. ValidateTokenAsync runs the check synchronously and
 * reports the outcome as a TokenValidationResult instead of throwing, and the authorization filter
 * inspects that result.
 */
using Google.Apis.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.IO.IsolatedStorage;
using System.Reflection.Metadata.Ecma335;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;

namespace SPA_API.Helper
{
    /// <summary>
    /// Claims defaults to an empty array so a failed result can be enumerated without a null check;
    /// Principal and Identity stay null on failure.
    /// </summary>
    public class TokenValidationResult
    {
        public bool IsValid { get; set; }
        public ClaimsPrincipal? Principal { get; set; }
        public ClaimsIdentity? Identity { get; set; }
        public IEnumerable<Claim> Claims { get; set; } = Array.Empty<Claim>();
        public string? Error { get; set; }
    }

    public class ExternalJwtValidator : IExternalJwtValidator
    {
        private readonly ExternalJwtConfig _config;
        private readonly ILogger<ExternalJwtValidator> _logger;
        private readonly JwtSecurityTokenHandler _tokenHandler;
        private readonly TokenValidationParameters _validationParameters;

        public ExternalJwtValidator(
            IOptions<ExternalJwtConfig> options,
            ILogger<ExternalJwtValidator> logger)
        {
            _config = options.Value;
            _logger = logger;
            _tokenHandler = new JwtSecurityTokenHandler();

            // Configure validation parameters
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_config.SecretKey));

            // A ClockSkew of zero removes the default five-minute tolerance, so a token is
            // rejected as soon as its expiry passes.
            _validationParameters = new TokenValidationParameters
            {
                ValidateIssuer = _config.ValidateIssuer,
                ValidateAudience = _config.ValidateAudience,
                ValidateLifetime = true, // Reject expired or not-yet-valid tokens
                ValidateIssuerSigningKey = true, // Always validate signing key
                IssuerSigningKey = key,
                ClockSkew = TimeSpan.Zero
            };

            // Set issuer and audience if validation is enabled
            if (_config.ValidateIssuer)
            {
                // The issuer and audience values are assigned only when the matching check is on;
                // with a check off, the configured value is ignored.
                _validationParameters.ValidIssuer = _config.Issuer;
            }

            if (_config.ValidateAudience)
            {
                _validationParameters.ValidAudience = _config.Audience;
            }
        }

        public Task<TokenValidationResult> ValidateTokenAsync(string token)
        {
            try
            {
                var result = new TokenValidationResult();

                // Validate token structure and signature
                var principal = _tokenHandler.ValidateToken(token, _validationParameters, out SecurityToken validatedToken);

                // Reaching this line means ValidateToken did not throw, because it signals each
                // failure by an exception.
                result.IsValid = true;
                result.Principal = principal;
                result.Identity = principal.Identity as ClaimsIdentity;
                result.Claims = principal.Claims;

                return Task.FromResult(result);
            }
            catch (SecurityTokenExpiredException ex)
            {
                // Expiry and bad-signature failures are logged as warnings with fixed messages.
                // Any other failure, including a malformed token, falls to the last handler, which
                // logs an error and returns the exception message.
                _logger.LogWarning(ex, "Token expired");
                return Task.FromResult(new TokenValidationResult
                {
                    IsValid = false,
                    Error = "Token expired"
                });
            }
            catch (SecurityTokenInvalidSignatureException ex)
            {
                _logger.LogWarning(ex, "Invalid token signature");
                return Task.FromResult(new TokenValidationResult
                {
                    IsValid = false,
                    Error = "Invalid token signature"
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Token validation failed");
                return Task.FromResult(new TokenValidationResult
                {
                    IsValid = false,
                    Error = ex.Message
                });
            }
        }
    }

    // Extension method for easy service registration
    public static class ExternalJwtExtensions
    {
        public static IServiceCollection AddExternalJwtValidation(
            this IServiceCollection services,
            IConfiguration configuration)
        {
            // Binds the ExternalJwt section to ExternalJwtConfig; the validator reads it through
            // IOptions when it is constructed.
            services.Configure<ExternalJwtConfig>(configuration.GetSection("ExternalJwt"));
            services.AddSingleton<IExternalJwtValidator, ExternalJwtValidator>();

            return services;
        }
    }
}
