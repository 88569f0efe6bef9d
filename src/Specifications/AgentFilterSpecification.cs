/*
 * Selects every Agent belonging to the given organisation, with no paging or related data loaded.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class AgentFilterSpecification : Specification<Agent>
    {
        public AgentFilterSpecification(int orgId)
        {
            Query
                .Where(x => x.OrgId == orgId);
        }
    }
}
