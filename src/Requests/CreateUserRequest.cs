/*
 * Fields for creating a user in an organisation: name, email, mobile number and username. It also
 * records the domain and path base the request came from, and carries web workflow and disabled
 * flags.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class CreateUserRequest : RequestBase
{
    public CreateUserRequest(ServiceType serviceType, string? nameOfUserMakingRequest, string? userIdMakingRequest) 
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, null)
    {
        
    }
    public int OrgId { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public string MobileNumber { get; set; }
    public string Username { get; set; }
    public string RequestOriginDomainAndPathBase { get; set; }

    public bool UseWebWorkflow { get; set; }
    public bool UserDisabled { get; set; }
}
