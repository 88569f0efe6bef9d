/*
 * Input for activating many tokens at once within one organisation and identity source; the extra
 * azureKeyVaultId argument is passed straight through to RequestBase.
 */
using ApplicationCore.Enums;
using System.Collections.Generic;

namespace ApplicationCore.Requests
{
    public class AzureAdBulkTokenActivationRequest : RequestBase
    {
        public AzureAdBulkTokenActivationRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
            // Starts empty rather than null, so callers can Add entries at once; the public setter
            // can still replace it.
            BulkTokenRequests = new List<BulkTokenRequest>();
        }

        public int OrgId { get; set; }
        public int IdentitySourceId { get; set; }
        public TokenIdentifierType TokenIdentifierType { get; set; }

        public List<BulkTokenRequest> BulkTokenRequests { get; set; }
    }
}
