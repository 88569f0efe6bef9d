/*
 * Asks for a SafeId QR code for one Okta user's token, scoped to an org and identity source;
 * unlike the email variant it has no recipient fields.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class OktaTokenSafeIdQrCodeRequest : RequestBase
{
        public OktaTokenSafeIdQrCodeRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
    : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {

        }

        public string OktaUserId { get; set; }
        public int TokenId { get; set; }
        public int OrgId { get; set; }
        public int IdentitySourceId { get; set; }
    }
}
