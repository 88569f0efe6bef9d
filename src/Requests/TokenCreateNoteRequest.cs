/*
 * Adds the text Comment as a note on token TokenId; the constructor only forwards the requester's
 * details to RequestBase.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class TokenCreateNoteRequest : RequestBase
    {
        public TokenCreateNoteRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {
        }

        public int TokenId { get; set; }

        public string Comment { get; set; }
    }
}
