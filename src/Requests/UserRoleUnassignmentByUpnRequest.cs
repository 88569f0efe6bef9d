using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

/// <summary>
/// Unassigns role RoleId from the user with this UPN in identity source IdentitySourceId.
/// </summary>
public class UserRoleUnassignmentByUpnRequest : RequestBase
{
    public UserRoleUnassignmentByUpnRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
    {
    }

    public int IdentitySourceId { get; set; }
    public string Upn { get; set; }
    public int RoleId { get; set; }
}
