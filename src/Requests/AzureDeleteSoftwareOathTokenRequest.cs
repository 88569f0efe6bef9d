/*
 * Input for deleting a software OATH token method from an Azure user, named by AzureUserId and the
 * method's id, together with the local TokenAssignment entity and a flag for removing the token
 * from the app.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class AzureDeleteSoftwareOathTokenRequest : RequestBase
    {
        public AzureDeleteSoftwareOathTokenRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }
        public int OrgId { get; set; }
        public int IdentitySourceId { get; set; }
        public string AzureUserId { get; set; }
        public string SoftwareOathTokenAuthenticationMethodId { get; set; }
        public TokenAssignment TokenAssignment { get; set; }
        public bool RemoveTokenFromSafeIdApp { get; set; }
    }
}
