/*
 * Request to create a member sync for one group in an organisation, carrying a server URL. The
 * base gets a null key vault id.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class IdentitySourceCreateGroupMemberSyncRequest : RequestBase
{
    public IdentitySourceCreateGroupMemberSyncRequest(ServiceType serviceType, string? nameOfUserMakingRequest, string? userIdMakingRequest) 
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, null)
    {
        
    }
    
    public int OrgId { get; set; }

    public int GroupId { get; set; }
    
    public string ServerUrl { get; set; }
}
