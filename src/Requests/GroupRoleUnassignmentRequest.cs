/*
 * Request to remove one role from one group, both by id. The requester's name and id go to the
 * base, with a null key vault id.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class GroupRoleUnassignmentRequest : RequestBase
{
    public GroupRoleUnassignmentRequest(ServiceType serviceType, string? nameOfUserMakingRequest, string? userIdMakingRequest) 
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, null)
    {
        
    }
    
    public int GroupId { get; set; }
    public int RoleId { get; set; }
}
