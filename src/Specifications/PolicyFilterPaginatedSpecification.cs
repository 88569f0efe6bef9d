/*
 * Pages through an organisation's policies; with no OrderBy, skip 0 with take 10 returns the first
 * ten in whatever order the query yields.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications;
public class PolicyFilterPaginatedSpecification: Specification<Policy>
   
{
    public PolicyFilterPaginatedSpecification(int skip, int take, int orgId)
    {
        Query
            .Where(i => i.OrgId == orgId)
            .Skip(skip)
            .Take (take);

    }
}
