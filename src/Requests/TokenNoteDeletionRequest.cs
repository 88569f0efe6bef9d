/*
 * Asks to delete a single note by its TokenNoteId rather than by token; the constructor only
 * forwards the requester's details.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class TokenNoteDeletionRequest : RequestBase
    {
        public TokenNoteDeletionRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {
        }

        public int TokenNoteId { get; set; }
    }
}
