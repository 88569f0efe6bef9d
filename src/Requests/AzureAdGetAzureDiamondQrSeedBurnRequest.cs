/*
 * Input naming a reader, an identity source and a UPN, plus a QrCode string, for the QR path of
 * the seed-burn flow; the serial-number path uses SerialNumber instead.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class AzureAdGetAzureDiamondQrSeedBurnRequest : RequestBase
    {
        public AzureAdGetAzureDiamondQrSeedBurnRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }
        public string ReaderName { get; set; }
        public int IdentitySourceId { get; set; }
        public string Upn { get; set; }
        public string QrCode { get; set; }
    }
}
