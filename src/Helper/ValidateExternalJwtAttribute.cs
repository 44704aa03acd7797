using Microsoft.AspNetCore.Mvc;

namespace SPA_API.Helper
{
    /// <summary>
    /// Runs ValidateExternalJwtFilter on the action or controller it marks.
    /// </summary>
    public class ValidateExternalJwtAttribute : TypeFilterAttribute
    {
        public ValidateExternalJwtAttribute() : base(typeof(ValidateExternalJwtFilter))
        {
        }
    }
}
