/*
 * Request to sync FIDO tokens of one identity source. A key vault id is passed through to the
 * base.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class IdentitySourceFidoTokensSyncRequest : RequestBase
{
    public IdentitySourceFidoTokensSyncRequest(ServiceType serviceType, string? nameOfUserMakingRequest,
        string? userIdMakingRequest, int? azureKeyVaultId) : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
    {
        
    }
    
    public int IdentitySourceId { get; set; }
}
