/*
 * Asks to reveal the activation code of one token assignment, identified only by TokenAssignmentId
 * plus the requester details.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class RevealTokenActivationCodeRequest : RequestBase
    {
        public RevealTokenActivationCodeRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            :base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {

        }
        public int TokenAssignmentId { get; set; }
    }
}
