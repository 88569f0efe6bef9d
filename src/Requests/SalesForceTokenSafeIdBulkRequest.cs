/*
 * Carries one SafeId bulk item with the loaded OathOtpToken and SalesForceUser entities beside
 * their ids. Unlike the Okta variant it forwards no key vault id, so AzureKeyVaultId stays null.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class SalesForceTokenSafeIdBulkRequest : RequestBase
    {
        public SalesForceTokenSafeIdBulkRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
    : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {
        }
        public string OktaUserId { get; set; }
        public int TokenId { get; set; }
        public int OrgId { get; set; }
        public int IdentitySourceId { get; set; }

        public OathOtpToken OathOtpToken { get; set; }
        public SalesForceUser SalesForceUser { get; set; }
        
    }
}
