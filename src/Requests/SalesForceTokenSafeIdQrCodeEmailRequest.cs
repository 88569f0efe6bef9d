using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    /// <summary>
    /// Request to email the SafeID QR code for a Salesforce user's token to the given address.
    /// </summary>
    public class SalesForceTokenSafeIdQrCodeEmailRequest : RequestBase
    {
        public SalesForceTokenSafeIdQrCodeEmailRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {

        }

        public string SalesForceUserId { get; set; }
        public int TokenId { get; set; }
        public int OrgId { get; set; }
        public int IdentitySourceId { get; set; }
        public string Email { get; set; }
        public string EmailName { get; set; }
    }
}
