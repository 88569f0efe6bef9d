using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

/// <summary>
/// Unassigns role RoleId from the user with this UUID in identity source IdentitySourceId.
/// </summary>
public class UserRoleUnassignmentByUuidRequest : RequestBase
{
    public UserRoleUnassignmentByUuidRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
    {
    }

    public int IdentitySourceId { get; set; }
    public string Uuid { get; set; }
    public int RoleId { get; set; }
}
