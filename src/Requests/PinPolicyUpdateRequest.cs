/*
 * Asks to update an existing PIN policy found by PolicyId. It carries the create request's
 * editable fields but no OrgId, and IdentitySourceId may be null.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class PinPolicyUpdateRequest : RequestBase
    {
        public PinPolicyUpdateRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {

        }

        public int PolicyId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public PolicyStatus PolicyStatus { get; set; }
        public int PinLifetimeInDays { get; set; }
        public int? IdentitySourceId { get; set; }
    }
}
