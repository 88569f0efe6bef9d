/*
 * Asks to update an RFID token policy chosen by PolicyId. The fields match the create request,
 * except that PolicyId takes the place of OrgId; IdentitySourceId may be null.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class RfidTokenPolicyUpdateRequest : RequestBase
    {
        public RfidTokenPolicyUpdateRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {

        }
        public int PolicyId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public PolicyStatus PolicyStatus { get; set; }
        public bool PinRequired { get; set; }
        public bool SelfRegistrationAllowed { get; set; }
        public bool ActivationRequired { get; set; }
        public int? IdentitySourceId { get; set; }

    }
}
