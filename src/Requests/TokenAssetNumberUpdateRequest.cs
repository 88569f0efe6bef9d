/*
 * Asks to replace the asset number of token TokenId; the constructor only passes the requester's
 * details to RequestBase.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class TokenAssetNumberUpdateRequest : RequestBase
    {
        public TokenAssetNumberUpdateRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {
        }

        public int TokenId { get; set; }

        public string AssetNumber { get; set; }
    }
}
