/*
 * Asks to delete the token store TokenStoreId; the constructor only forwards the requester's
 * details to RequestBase.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class TokenStoreDeletionRequest : RequestBase
    {
        public TokenStoreDeletionRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {
        }

        public int TokenStoreId { get; set; }
    }
}
