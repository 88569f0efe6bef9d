/*
 * Asks to delete one role, found by RoleId, with requester details from RequestBase.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class RoleDeletionRequest : RequestBase
    {
        public RoleDeletionRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            :base(serviceType,nameOfUserMakingRequest,userIdMakingRequest)
        {

        }

        public int RoleId { get; set; }
    }
}
