/*
 * Input for unassigning tokens in bulk for one organisation and identity source; one
 * TokenIdentifierType and one RemoveTokensFromSafeIdAppService flag cover every entry in
 * BulkTokenRequests.
 */
using ApplicationCore.Enums;
using System.Collections.Generic;

namespace ApplicationCore.Requests
{
    public class AzureAdBulkTokenUnassignmentRequest : RequestBase
    {
        public AzureAdBulkTokenUnassignmentRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
            // Created empty, so callers can append entries without a null check.
            BulkTokenRequests = new List<BulkTokenRequest>();
        }

        public int OrgId { get; set; }
        public int IdentitySourceId { get; set; }
        public bool RemoveTokensFromSafeIdAppService { get; set; }
        public TokenIdentifierType TokenIdentifierType { get; set; }
        public List<BulkTokenRequest> BulkTokenRequests { get; set; }
    }
}
