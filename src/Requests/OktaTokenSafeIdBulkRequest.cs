/*
 * Carries one SafeId bulk item for an Okta user. It holds the user, token, org and identity source
 * ids together with the loaded OathOtpToken and OktaUser entities.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class OktaTokenSafeIdBulkRequest:RequestBase
    {
        /// <summary>
        /// Unlike the other RequestBase subclasses here, it forwards azureKeyVaultId to the base
        /// constructor, and that value may be null.
        /// </summary>
        public OktaTokenSafeIdBulkRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId)
    : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }
        public string OktaUserId { get; set; }
        public int TokenId { get; set; }
        public int OrgId { get; set; }
        public int IdentitySourceId { get; set; }

        public OathOtpToken OathOtpToken { get; set; }
        public OktaUser OktaUser { get; set; }
        
    }
}
