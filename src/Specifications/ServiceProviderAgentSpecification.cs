/*
 * Finds the link between one service provider and one agent, requiring both ids to match. It
 * eager-loads the Agent and ServiceProvider navigations.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class ServiceProviderAgentSpecification : Specification<ServiceProviderAgent>
{
    public ServiceProviderAgentSpecification(int serviceProviderId, int agentId)
    {
        Query
            .Where(x=>x.ServiceProviderId == serviceProviderId && x.AgentId == agentId)
            .Include(x=>x.Agent)
            .Include(x=>x.ServiceProvider);
    }
}
