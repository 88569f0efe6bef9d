/*
 * Groups SafeId service removals for one organisation. Each SafeIdServiceBulkRemovalRequest names
 * a request id, the user's UUID and an int token id.
 */
using ApplicationCore.Entities;
using System.Collections.Generic;

namespace ApplicationCore.Requests {

    public class SafeIdServiceBulkRemovalActionRequest {

        public SafeIdServiceBulkRemovalActionRequest(Organisation organisation) { 
        
            Organisation = organisation;
            // Created empty here, so callers can add to RemovalRequests directly.
            RemovalRequests = new List<SafeIdServiceBulkRemovalRequest>();
        }

        public Organisation Organisation { get; set; }
        public List<SafeIdServiceBulkRemovalRequest> RemovalRequests { get; set; }


    }

    public class SafeIdServiceBulkRemovalRequest { 
        public string RequestId { get; set; }
        public string UserUUID { get; set; }
        public int TokenId { get; set; }
    }
}
