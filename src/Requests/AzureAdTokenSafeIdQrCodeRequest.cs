/*
 * Input for producing a token's QR code for an Azure user, naming the organisation, UPN, identity
 * source and user UUID, with the token given by manufacturer and serial number and an optional
 * TokenId.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class AzureAdTokenSafeIdQrCodeRequest : RequestBase
    {
        public AzureAdTokenSafeIdQrCodeRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }

        public int OrgId { get; set; }
        public string Upn { get; set; }
        public string AzureTokenManufacturer { get; set; }
        public string SerialNumber { get; set; }
        public int IdentitySourceId { get; set; }
        public string UserUuid { get; set; }
        public int? TokenId { get; set; }
    }
}
