/*
 * Carries a single token assignment for one Okta user. It holds the org and identity source, an
 * OTP to verify, the SafeId install type, the email address and name, and several fields that can
 * name the token.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class OktaTokenAssignmentRequest : RequestBase
    {
        public OktaTokenAssignmentRequest(ServiceType serviceType, string nameOfUserMakingRequest,string userIdMakingRequest)
            :base(serviceType, nameOfUserMakingRequest,userIdMakingRequest)
        {

        }

        public int OrgId { get; set; }
        public int IdentitySourceId { get; set; }
        public string OktaUserId { get; set; }
        public string OtpToVerify { get; set; }
        public SafeIdTokenInstallType  SafeIdTokenInstallType { get; set; }
        public string Email { get; set; }
        public string EmailName { get; set; }
        public TokenIdentifierType TokenIdentifierType { get; set; }
        public string AssetNumber { get; set; }
        /// <summary>
        /// TokenId and TokenProductId are nullable, so a caller may leave them unset.
        /// </summary>
        public int? TokenId { get; set; }
        public int? TokenProductId { get; set; }
        public string SerialNumber { get; set; }

    }
}
