using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

/// <summary>
/// Assigns role RoleId to the user with this UUID in identity source IdentitySourceId.
/// </summary>
public class UserRoleAssignmentByUuidRequest : RequestBase
{
    public UserRoleAssignmentByUuidRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
    {
    }

    public int IdentitySourceId { get; set; }
    public string Uuid { get; set; }
    public int RoleId { get; set; }
}
