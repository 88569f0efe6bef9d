/*
 * Bulk token import into a destination token store for one organisation and token product. It has
 * flags for overwriting tokens and for machine id lookup, and an optional secret encoding.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class BulkTokenImportRequest : RequestBase
{
    public BulkTokenImportRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest) 
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, null)
    {
        // Starts empty so callers can append import entries.
        TokenImportRequests = new List<TokenImportRequest>();
    }
    
    public int OrgId { get; set; }
    
    public int TokenProductId { get; set; }

    public int DestinationTokenStoreId { get; set; }

    public bool TokenOverwriteEnabled { get; set; }

    public bool UseDbValueForCacMachineId { get; set; }

    /// <summary>
    /// Nullable, so no encoding has to be given.
    /// </summary>
    public SecretEncodingType? SecretEncodingType { get; set; }
    
    public List<TokenImportRequest> TokenImportRequests { get; set; }
}
