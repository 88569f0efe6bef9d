/*
 * Request to sync users of one identity source. ServerUrl is nullable here, unlike in the group
 * sync requests.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class IdentitySourceSyncUsersRequest : RequestBase
{
    public IdentitySourceSyncUsersRequest(ServiceType serviceType, string? nameOfUserMakingRequest,
        string? userIdMakingRequest) : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, null)
    {
        
    }
    
    public int IdentitySourceId { get; set; }

    public string? ServerUrl { get; set; }
}
