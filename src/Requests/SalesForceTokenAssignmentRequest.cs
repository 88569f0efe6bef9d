/*
 * Carries one token assignment for a SalesForce user. It holds the org and identity source, an OTP
 * to verify, the SafeId install type, the email address and name, and the fields that identify the
 * token.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class SalesForceTokenAssignmentRequest : RequestBase
    {
        public SalesForceTokenAssignmentRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest,userIdMakingRequest)
        {

        }

        public int OrgId { get; set; }
        public int IdentitySourceId { get; set; }
        public string SalesForceUserId { get; set; }
        public string OtpToVerify { get; set; }
        public SafeIdTokenInstallType SafeIdTokenInstallType { get; set; }
        public string Email { get; set; }
        public string EmailName { get; set; }
        public TokenIdentifierType TokenIdentifierType { get; set; }
        public string AssetNumber { get; set; }
        /// <summary>
        /// Nullable, so a caller may leave the token id and product id unset.
        /// </summary>
        public int? TokenId { get; set; }
        public int? TokenProductId { get; set; }
        public string SerialNumber { get; set; }

    }
}
