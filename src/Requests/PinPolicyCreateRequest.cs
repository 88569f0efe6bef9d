/*
 * Asks to create a PIN policy in an org, with name, description, status and PIN lifetime in days.
 * IdentitySourceId is nullable, so the policy need not name a source.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class PinPolicyCreateRequest : RequestBase
    {
        public PinPolicyCreateRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {

        }

        public int OrgId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public PolicyStatus PolicyStatus { get; set; }
        public int PinLifetimeInDays { get; set; }
        public int? IdentitySourceId { get; set; }
    }
}
