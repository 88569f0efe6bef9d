/*
 * Request to remove a temporary access pass from an Azure user; the constructor forwards no
 * azureKeyVaultId and uses the three-argument RequestBase constructor.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class AzureAdDeleteTemporaryAccessPassRequest : RequestBase
    {
        public AzureAdDeleteTemporaryAccessPassRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {
        }

        public AzureAdIdentitySource AzureAdIdentitySource { get; set; }
        public string AzureUserId { get; set; }
        public string AuthenticationMethodId { get; set; }
    }
}
