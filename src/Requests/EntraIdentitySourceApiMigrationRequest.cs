/*
 * Request for an API migration of one Entra identity source, passing a key vault id to the base.
 * Drill is a flag carried with it.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class EntraIdentitySourceApiMigrationRequest : RequestBase
{
    public EntraIdentitySourceApiMigrationRequest(ServiceType serviceType, string? nameOfUserMakingRequest, string? userIdMakingRequest, 
        int? azureKeyVaultId) : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
    {
        
    }
    public int IdentitySourceId { get; set; }
    public bool Drill { get; set; }
}
