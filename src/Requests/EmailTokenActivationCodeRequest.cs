/*
 * Request to email a token assignment's activation code to an address and display name. Unlike the
 * create request, both fields are non-nullable.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class EmailTokenActivationCodeRequest : RequestBase
{
    public EmailTokenActivationCodeRequest(ServiceType serviceType, string nameOfUserMakingRequest, string? userIdMakingRequest) 
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, null)
    {
        
    }
    
    public int TokenAssignmentId { get; set; }
    public string Email { get; set; }
    public string EmailName { get; set; }
}
