/*
 * Request to sync the members of one group in an organisation, carrying a server URL. The base
 * gets a null key vault id.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class IdentitySourceGroupMemberSyncRequest : RequestBase
{
    public IdentitySourceGroupMemberSyncRequest(ServiceType serviceType, string? nameOfUserMakingRequest,
        string? userIdMakingRequest) : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, null)
    {
        
    }
    
    public int OrgId { get; set; }
    
    public int GroupId { get; set; }
    
    public string ServerUrl { get; set; }
}
