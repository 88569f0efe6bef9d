/*
 * Creates a service provider of a given type, linked to an application in an organisation. The
 * base gets only the service type and requester name.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class CreateServiceProviderRequest : RequestBase
{
    public CreateServiceProviderRequest(ServiceType serviceType, string? nameOfUserMakingRequest) 
        : base(serviceType, nameOfUserMakingRequest, null, null)
    {
        
    }
    
    public string Name { get; set; }
    public string Description { get; set; }
    public int OrgId { get; set; }
    public ServiceProviderType Type { get; set; }
    public int ApplicationId { get; set; }
}
