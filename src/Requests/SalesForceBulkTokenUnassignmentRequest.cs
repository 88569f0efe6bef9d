/*
 * Holds one SalesForce bulk token unassignment batch. OrgId, IdentitySourceId, the identifier type
 * and the SafeId app removal flag apply to every item in BulkTokenRequests.
 */
using ApplicationCore.Enums;
using System.Collections.Generic;

namespace ApplicationCore.Requests
{
    public class SalesForceBulkTokenUnassignmentRequest : RequestBase
    {
        public SalesForceBulkTokenUnassignmentRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {
            // Starts empty rather than null, so callers can append items directly.
            BulkTokenRequests = new List<BulkTokenRequest>();
        }
        public int OrgId { get; set; }
        public int IdentitySourceId { get; set; }

        public bool RemoveTokensFromSafeIdAppService { get; set; }
        public TokenIdentifierType TokenIdentifierType { get; set; }
        public List<BulkTokenRequest> BulkTokenRequests { get; set; }
    }
}
