using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

/// <summary>
/// Unassigns role RoleId from the local user UserId of organisation OrgId.
/// </summary>
public class UserRoleUnassignmentByUserIdRequest : RequestBase
{
    public UserRoleUnassignmentByUserIdRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
    {
    }

    public int OrgId { get; set; }
    public int UserId { get; set; }
    public int RoleId { get; set; }
}
