/*
 * Keeps an organization's service providers that have no Agents entry with the given agent id;
 * providers with no agents at all also pass the negated Any.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class ServiceProviderNotAssignedToAgentSpecification : Specification<ServiceProvider>
{
    public ServiceProviderNotAssignedToAgentSpecification(int orgId, int agentId)
    {
        Query
            .Where(x => x.OrgId == orgId && !x.Agents.Any(x=> x.AgentId == agentId));
    }
}
