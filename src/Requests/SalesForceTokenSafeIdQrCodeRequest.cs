using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    /// <summary>
    /// Request to produce the SafeID QR code for a Salesforce user's token without emailing it.
    /// </summary>
    public class SalesForceTokenSafeIdQrCodeRequest : RequestBase
    {
        public SalesForceTokenSafeIdQrCodeRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {

        }

        public string SalesForceUserId { get; set; }
        public int TokenId { get; set; }
        public int OrgId { get; set; }
        public int IdentitySourceId { get; set; }
    }
}
