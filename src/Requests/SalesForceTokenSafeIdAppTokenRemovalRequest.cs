/*
 * Asks for a SafeId app token removal for one SalesForce user and one token, within an org and
 * identity source; it carries no email details.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class SalesForceTokenSafeIdAppTokenRemovalRequest : RequestBase
    {
        public SalesForceTokenSafeIdAppTokenRemovalRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
    : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {

        }

        public string SalesForceUserId { get; set; }
        public int TokenId { get; set; }
        public int OrgId { get; set; }
        public int IdentitySourceId { get; set; }
    }
}
