/*
 * Asks to unassign one token from an Okta user within an org and identity source. A flag says
 * whether the token should also be removed from the SafeId app.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class OktaTokenUnassignmentRequest : RequestBase
    {
        public OktaTokenUnassignmentRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {

        }
        public int OrgId { get; set; }
        public int IdentitySourceId { get; set; }
        public string OktaUserId { get; set; }
        /// <summary>
        /// Here the token is named by a string, not by the int TokenId used in the SafeId requests.
        /// </summary>
        public string OktaTokenId { get; set; }
        public bool RemoveTokenFromSafeIdApp { get; set; }
    }
}
