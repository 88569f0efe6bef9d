namespace ApplicationCore.Entities;

/// <summary>
/// An attribute of a service provider, passed on to the user lookup.
/// </summary>
public class ServiceProviderAttribute
{
    public int ServiceProviderAttributeId { get; set; }
    public int ServiceProviderId { get; set; }
}
