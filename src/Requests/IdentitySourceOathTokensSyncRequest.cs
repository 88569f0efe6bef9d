/*
 * Request to sync OATH tokens of one identity source, passing a key vault id to the base. UseCsv
 * is a flag set beside the nullable Csv text.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class IdentitySourceOathTokensSyncRequest : RequestBase
{
    public IdentitySourceOathTokensSyncRequest(ServiceType serviceType, string? nameOfUserMakingRequest,
        string? userIdMakingRequest, int? azureKeyVaultId) : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
    {
        
    }
    
    public int IdentitySourceId { get; set; }
    
    public bool UseCsv { get; set; }
    
    public string? Csv { get; set; }
}
