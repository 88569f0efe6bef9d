/*
 * Asks for a SafeId app token install for one Okta user and one token, scoped to an org and
 * identity source, with the email address and email name to use.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class OktaTokenSafeIdAppTokenInstallRequest : RequestBase
    {
        public OktaTokenSafeIdAppTokenInstallRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
    : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {

        }

        public string OktaUserId { get; set; }
        public int TokenId { get; set; }
        public int OrgId { get; set; }
        public int IdentitySourceId { get; set; }
        public string Email { get; set; }
        public string EmailName { get; set; }

    }
}
