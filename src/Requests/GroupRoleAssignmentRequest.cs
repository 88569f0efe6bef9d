/*
 * Request to assign one role to one group, both by id. The requester's name and id go to the base,
 * with a null key vault id.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class GroupRoleAssignmentRequest : RequestBase
{
    public GroupRoleAssignmentRequest(ServiceType serviceType, string? nameOfUserMakingRequest, string? userIdMakingRequest) 
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, null)
    {
        
    }
    
    public int GroupId { get; set; }
    public int RoleId { get; set; }
}
