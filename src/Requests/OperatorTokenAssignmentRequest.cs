/*
 * Asks to assign a token to an operator user, found by UserId within an org, with an OTP code and
 * the fields that identify the token.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class OperatorTokenAssignmentRequest : RequestBase
    {
        public OperatorTokenAssignmentRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {

        }

        public int OrgId { get; set; }
        public int UserId { get; set; }
        public string OtpCode { get; set; }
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
