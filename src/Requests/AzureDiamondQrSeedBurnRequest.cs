/*
 * Extends DiamondSeedBurnRequest for the QR path with the existing software OATH ids, an activate
 * flag and a base32 secret.
 */
using ApplicationCore.Enums;
using System.Collections.Generic;

namespace ApplicationCore.Requests
{
    public class AzureDiamondQrSeedBurnRequest : DiamondSeedBurnRequest
    {
        public List<string> ExistingSoftwareTokenOathIds { get; set; }
        public bool ActivateToken { get; set; }
        public string Base32Secret { get; set; }
    }
}
