/*
 * Selects Agents linked to the given service provider: an agent matches if any entry in its
 * ServiceProviders collection has that ServiceProviderId.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class AgentByServiceProviderIdSpecification : Specification<Agent>
    {
        public AgentByServiceProviderIdSpecification(int serviceProviderId)
        {
            Query
                .Where(i => i.ServiceProviders.Any(x => x.ServiceProviderId == serviceProviderId));
        }
    }
}
