/*
 * Extends DiamondSeedBurnRequest with one software OATH id and an activate flag.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class AzureDiamondSeedBurnRequest : DiamondSeedBurnRequest
    {
        public string SoftwareTokenOathId { get; set; }
        public bool ActivateToken { get; set; }
    }
}
