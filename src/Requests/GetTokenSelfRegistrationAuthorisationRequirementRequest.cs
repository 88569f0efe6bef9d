/*
 * Input for looking up the authorisation that a token self-registration needs. SessionId is
 * nullable.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class GetTokenSelfRegistrationAuthorisationRequirementRequest
{
    public string? SessionId { get; set; }
    
    public TokenProductType TokenProductType { get; set; }
    
    public string SerialNumber { get; set; }
}
