/*
 * Holds one Okta bulk token assignment batch. The org, identity source, install type and
 * identifier type apply to every BulkTokenRequest in the list. Requester details come from
 * RequestBase.
 */
using ApplicationCore.Enums;
using System.Collections.Generic;

namespace ApplicationCore.Requests
{
    public class OktaBulkTokenAssignmentRequest :RequestBase
    {
        public OktaBulkTokenAssignmentRequest(ServiceType serviceType, string nameOfUserMakingRequest,string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest,userIdMakingRequest)
        {
            // Starts empty rather than null, so items can be added straight away.
            BulkTokenRequests = new List<BulkTokenRequest>();
        }
        public int OrgId { get; set; }
        public int IdentitySourceId { get; set; }

        public SafeIdTokenInstallType SafeIdTokenInstallType { get; set; }
        public TokenIdentifierType TokenIdentifierType { get; set; }
        public List<BulkTokenRequest> BulkTokenRequests { get; set; }
    }
}
