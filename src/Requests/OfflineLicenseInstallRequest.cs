/*
 * Request to install a license offline for one organisation from a license installation request
 * code. It carries flags to use stored machine ids and optional app names from configuration. The
 * base gets a null key vault id.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Exceptions;
using ApplicationCore.Interfaces;

namespace ApplicationCore.Requests;

public class OfflineLicenseInstallRequest : RequestBase
{
    public OfflineLicenseInstallRequest(string permissionsClaimValue, ServiceType serviceType, string? nameOfUserMakingRequest,
        string? userIdMakingRequest) 
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, null)
    {
        // Each instance gets a fresh GUID string as its RequestId, so two requests never share an
        // id.
        RequestId = Guid.NewGuid().ToString();
        // Stores the caller's permissions claim value on the request.
        PermissionsClaimValue = permissionsClaimValue;
    }
    
    public int OrgId { get; set; }
    public string LicenseInstallationRequestCode { get; set; }
    public bool UseDbValueForCacMachineId { get; set; }
    public bool UseDbValueForUcMachineId { get; set; }
    
    /// <summary>
    /// Nullable, like UcAppNameFromSacConfig, so either name can be absent.
    /// </summary>
    public string? CacAppNameFromSacConfig { get; set; }
    
    public string? UcAppNameFromSacConfig { get; set; }
}
