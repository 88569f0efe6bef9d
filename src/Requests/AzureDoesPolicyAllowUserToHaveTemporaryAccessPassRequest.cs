/*
 * Carries the Azure AD identity source and the Azure user id for a check of whether policy allows
 * that user a temporary access pass. The base gets a null key vault id.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class AzureDoesPolicyAllowUserToHaveTemporaryAccessPassRequest : RequestBase
{
    public AzureDoesPolicyAllowUserToHaveTemporaryAccessPassRequest(ServiceType serviceType, string? nameOfUserMakingRequest, string? userIdMakingRequest) 
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, null)
    {
    }

    public AzureAdIdentitySource AzureAdIdentitySource { get; set; }
    public string AzureUserId { get; set; }
}
