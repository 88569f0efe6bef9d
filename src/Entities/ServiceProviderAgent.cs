namespace ApplicationCore.Entities;

/// <summary>
/// The link between a service provider and an agent, keyed by the pair.
/// </summary>
public class ServiceProviderAgent
{
    public int ServiceProviderId { get; set; }
    public ServiceProvider ServiceProvider { get; set; }
    public int AgentId { get; set; }
    public Agent Agent { get; set; }
}
