/*
 * Asks to create an RFID token policy in an org. It holds a name, description and status, three
 * switches for PIN, self registration and activation, and an optional identity source.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class RfidTokenPolicyCreateRequest : RequestBase
    {
        public RfidTokenPolicyCreateRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest,userIdMakingRequest)
        {

        }
        public int OrgId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public PolicyStatus PolicyStatus { get; set; }
        public bool PinRequired { get; set; }
        public bool SelfRegistrationAllowed { get; set; }
        public bool ActivationRequired { get; set; }
        public int? IdentitySourceId { get; set; }

    }
}
