/*
 * Contract for checking a token asynchronously, returning the outcome as a TokenValidationResult.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SPA_API.Models;

namespace SPA_API.Helper
{
    public interface IExternalJwtValidator
    {
        Task<TokenValidationResult> ValidateTokenAsync(string token);
    }
}
