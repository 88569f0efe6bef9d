/*
 * Request to list an Azure user's authentication methods; the identity source is passed as a full
 * entity, the user by AzureUserId, and azureKeyVaultId goes to RequestBase.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class AzureAdGetAuthenticationMethodsRequest : RequestBase
    {
        public AzureAdGetAuthenticationMethodsRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }

        public AzureAdIdentitySource AzureAdIdentitySource { get; set; }
        public string AzureUserId { get; set; }
    }
}
