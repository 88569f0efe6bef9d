/*
 * Unassign request that identifies the user MFA licence assignment solely by its id, plus
 * requester details passed to RequestBase.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class UserMfaLicenseUnassignRequest : RequestBase
    {
        public UserMfaLicenseUnassignRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {
        }
        public int UserMfaLicenseAssignmentId { get; set; }
    }
}
