/*
 * Request to create an activation code for a token assignment, with a flag to email it. The email
 * address and name are nullable here.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class CreateTokenActivationCodeRequest : RequestBase
{
    public CreateTokenActivationCodeRequest(ServiceType serviceType, string nameOfUserMakingRequest, string? userIdMakingRequest)
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, null)
    {
    }
    
    public int TokenAssignmentId { get; set; }

    public bool EmailCodeToUser { get; set; }

    public string? Email { get; set; }

    public string? EmailName { get; set; }
}
