/*
 * Input for fetching FIDO make-credential data for an Azure user by UPN, along with the token's
 * SKU string and serial number; the constructor forwards azureKeyVaultId to RequestBase.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class AzureAdGetFidoMakeCredentialDataRequest : RequestBase
    {
        public AzureAdGetFidoMakeCredentialDataRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }

        public int IdentitySourceId { get; set; }
        public string Upn { get; set; }
        public string SkuString { get; set; }
        public string SerialNumber { get; set; }
    }
}
