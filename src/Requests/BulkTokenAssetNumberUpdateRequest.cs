/*
 * Bulk request to change asset numbers on many tokens in one organisation. The base gets only the
 * service type and requester name, with a null user id and key vault id.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class BulkTokenAssetNumberUpdateRequest : RequestBase
{
    public BulkTokenAssetNumberUpdateRequest(ServiceType serviceType, string nameOfUserMakingRequest)
        : base(serviceType, nameOfUserMakingRequest, null, null)
    {
        // Starts empty so callers can append entries.
        TokenAssetNumberUpdateRequests = new List<BulkTokenRequest>();
    }

    public int OrgId { get; set; }
    
    public List<BulkTokenRequest> TokenAssetNumberUpdateRequests { get; set; }
}
