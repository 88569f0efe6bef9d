/*
 * Request to import one group, named by its external id, from an identity source. The base gets a
 * null key vault id.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class ImportGroupRequest : RequestBase
{
    public ImportGroupRequest(ServiceType serviceType, string? nameOfUserMakingRequest, string? userIdMakingRequest) 
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, null)
    {
    }
    
    public int IdentitySourceId { get; set; }

    public string GroupExternalId { get; set; }
}
