/*
 * Asks for a SafeId app token to be removed for one Okta user and one token, scoped to an org and
 * identity source; it carries no email details.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class OktaTokenSafeIdAppTokenRemovalRequest : RequestBase
    {
        public OktaTokenSafeIdAppTokenRemovalRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
    : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {

        }

        public string OktaUserId { get; set; }
        public int TokenId { get; set; }
        public int OrgId { get; set; }
        public int IdentitySourceId { get; set; }
    }
}
