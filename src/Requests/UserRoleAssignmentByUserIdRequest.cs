using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

/// <summary>
/// Assigns role RoleId to the local user UserId of organisation OrgId.
/// </summary>
public class UserRoleAssignmentByUserIdRequest : RequestBase
{
    public UserRoleAssignmentByUserIdRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
    {
    }

    public int OrgId { get; set; }
    public int UserId { get; set; }
    public int RoleId { get; set; }
}
