/*
 * Selects every service provider that has an entry in Agents with the given agent id, and loads no
 * related data.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class ServiceProvidersByAgentIdSpecification : Specification<ServiceProvider>
{
    public ServiceProvidersByAgentIdSpecification(int agentId)
    {
        Query
            .Where(x => x.Agents.Any(x=>x.AgentId == agentId));
    }
}
