/*
 * Asks for the notes of token TokenId; the constructor only forwards the requester's details to
 * RequestBase.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class TokenGetNotesRequest : RequestBase
    {
        public TokenGetNotesRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {
        }

        public int TokenId { get; set; }
    }
}
