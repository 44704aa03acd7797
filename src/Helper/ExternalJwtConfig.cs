namespace SPA_API.Helper
{
    /// <summary>
    /// Settings of the customer app's tokens, bound from the ExternalJwt section.
    /// </summary>
    public class ExternalJwtConfig
    {
        public string SecretKey { get; set; }
        public bool ValidateIssuer { get; set; }
        public bool ValidateAudience { get; set; }
        public string Issuer { get; set; }
        public string Audience { get; set; }
    }
}
