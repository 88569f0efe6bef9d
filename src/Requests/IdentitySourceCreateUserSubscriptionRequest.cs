/*
 * Request to create a user subscription for one identity source, carrying a server URL. The base
 * gets a null key vault id.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class IdentitySourceCreateUserSubscriptionRequest : RequestBase
{
    public IdentitySourceCreateUserSubscriptionRequest(ServiceType serviceType, string? nameOfUserMakingRequest, string? userIdMakingRequest) 
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, null)
    {
        
    }

    public int IdentitySourceId { get; set; }
    
    public string ServerUrl { get; set; }
}
