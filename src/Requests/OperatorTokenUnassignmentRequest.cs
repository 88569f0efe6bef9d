/*
 * Asks to unassign one token, by its int id, from one operator user, also by int id; no org is
 * carried.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class OperatorTokenUnassignmentRequest : RequestBase
    {
        public OperatorTokenUnassignmentRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {

        }
 
        public int UserId { get; set; }
        public int TokenId { get; set; }
    }
}
