using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

/// <summary>
/// Edits the local user UserId. A null Username removes the user name; otherwise the organisation's domain is appended.
/// </summary>
public class UserEditRequest : RequestBase
{
    public UserEditRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
    {
    }

    public int UserId { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public string MobileNumber { get; set; }
    public string Username { get; set; }
    public bool UserDisabled { get; set; }
    public bool UseWebWorkflow { get; set; }
    public string RequestOriginDomainAndPathBase { get; set; }
}
