using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

/// <summary>
/// Assigns role RoleId to the user with this UPN in identity source IdentitySourceId.
/// </summary>
public class UserRoleAssignmentByUpnRequest : RequestBase
{
    public UserRoleAssignmentByUpnRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
    {
    }

    public int IdentitySourceId { get; set; }
    public string Upn { get; set; }
    public int RoleId { get; set; }
}
