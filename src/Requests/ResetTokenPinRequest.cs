/*
 * Asks to reset the PIN on one token assignment. It carries the new PIN, whether the user must
 * change it at next login, and whether to email it and to which address and name.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class ResetTokenPinRequest : RequestBase
    {
        public ResetTokenPinRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            :base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {

        }
        public int TokenAssignmentId { get; set; }
        public bool UserMustChangePinDuringNextLogin { get; set; }
        public string Pin { get; set; }
        public bool EmailPin { get; set; }
        public string Email { get; set; }
        public string EmailName { get; set; }
    }
}
