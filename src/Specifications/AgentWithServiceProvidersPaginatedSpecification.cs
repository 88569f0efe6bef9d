/*
 * Pages through one organisation's Agents, applying skip then take, and loads each agent's
 * ServiceProviders collection with the results.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications
{
    public class AgentWithServiceProvidersPaginatedSpecification : Specification<Agent>
    {
        public AgentWithServiceProvidersPaginatedSpecification(int skip, int take, int orgId)
        {
            Query
                .Where(i => i.OrgId == orgId)
                .Skip(skip).Take(take)
                .Include(x => x.ServiceProviders);
        }
    }
}
