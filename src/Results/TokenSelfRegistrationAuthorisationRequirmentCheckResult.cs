/*
 * Whether authorisation is required for token self-registration, with the authorisation options
 * and an authorisation code message.
 */
using ApplicationCore.Entities;

namespace ApplicationCore.Results
{
    public class TokenSelfRegistrationAuthorisationRequirmentCheckResult
    {
        public bool Required { get; set; }
        public TokenSelfAuthorisationOptions AuthorisationOptions { get; set; }
        public string AuthorisationCodeMessage { get; set; }
    }
}
