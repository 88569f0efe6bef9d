/*
 * Selects tokens of product TokenProductId to move from SourceTokenStoreId to
 * DestinationTokenStoreId; the constructor only forwards the requester's details.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class TokenStoreMoveTokensRequest : RequestBase
    {
        public TokenStoreMoveTokensRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {
        }

        public int SourceTokenStoreId { get; set; }

        public int DestinationTokenStoreId { get; set; }

        public int TokenProductId { get; set; }

        /// <summary>
        /// The serial numbers come as one CSV string, not as a list.
        /// </summary>
        public string TokensSerialNumbersCsv { get; set; }
    }
}
