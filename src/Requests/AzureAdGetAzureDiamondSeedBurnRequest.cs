/*
 * Input for the serial-number path of the seed-burn flow: which reader to use, the identity source
 * and UPN, and the token SerialNumber in place of the QR variant's QrCode.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class AzureAdGetAzureDiamondSeedBurnRequest : RequestBase
    {
        public AzureAdGetAzureDiamondSeedBurnRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }
        public string ReaderName { get; set; }
        public int IdentitySourceId { get; set; }
        public string Upn { get; set; }
        public string SerialNumber { get; set; }
    }
}
