/*
 * Bulk token deletion for one organisation. The requester's id and a key vault id are passed
 * through to the base.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class BulkTokenDeletionRequest : RequestBase
{
    public BulkTokenDeletionRequest(ServiceType serviceType, string nameOfUserMakingRequest,
        string userIdMakingRequest, int? azureKeyVaultId) 
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
    {
        // Starts empty so callers can append entries without a null check.
        BulkTokenRequests = new List<BulkTokenRequest>();
    }

    public int OrgId { get; set; }
    
    public List<BulkTokenRequest> BulkTokenRequests { get; set; }
}
