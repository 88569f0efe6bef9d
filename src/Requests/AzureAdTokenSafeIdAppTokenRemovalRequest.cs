/*
 * Input for removing a token from the app for an Azure user: organisation, UPN and identity
 * source, the token's manufacturer and serial number, an optional local TokenId and a user UUID.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class AzureAdTokenSafeIdAppTokenRemovalRequest : RequestBase
    {
        public AzureAdTokenSafeIdAppTokenRemovalRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }

        public int OrgId { get; set; }
        public string Upn { get; set; }
        public string AzureTokenManufacturer { get; set; }
        public string SerialNumber { get; set; }
        public int IdentitySourceId { get; set; }
        public int? TokenId { get; set; }
        public string UserUuid { get; set; }
    }
}
