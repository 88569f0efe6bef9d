/*
 * Request to delete one authentication method from an Azure user; the identity source travels as a
 * full entity, and both the user and the method are named by string ids.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class AzureAdDeleteMicrosoftAuthenticatorRequest : RequestBase
    {
        public AzureAdDeleteMicrosoftAuthenticatorRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {
        }

        public AzureAdIdentitySource AzureAdIdentitySource { get; set; }
        public string AzureUserId { get; set; }
        public string AuthenticationMethodId { get; set; }
    }
}
