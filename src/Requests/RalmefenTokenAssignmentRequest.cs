/*
 * Request to assign a token to a user in an organisation and identity source, found by optional
 * token id or serial number. It carries a PIN and options to force a PIN change and to email it.
 * The base gets no user id or key vault id.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class RalmefenTokenAssignmentRequest : RequestBase
{
    public RalmefenTokenAssignmentRequest(ServiceType serviceType, string? nameOfUserMakingRequest) 
        : base(serviceType, nameOfUserMakingRequest, null, null)
    {
    }
    
    public int OrgId { get; set; }
    
    public string UserId { get; set; }

    public int IdentitySourceId { get; set; }
    
    /// <summary>
    /// Nullable, so SerialNumber can stand alone.
    /// </summary>
    public int? TokenId { get; set; }
    
    public string SerialNumber { get; set; }
    
    public string Pin { get; set; }

    public bool PinChangeAtNextLogin { get; set; }

    public bool EmailPin { get; set; }

    public string Email { get; set; }

    public string EmailName { get; set; }
}
