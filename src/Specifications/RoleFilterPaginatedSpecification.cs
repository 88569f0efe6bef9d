/*
 * Filters roles by organization, then skips skip rows and takes take. With skip 20 and take 10 you
 * get matches 21 to 30; no OrderBy is applied here.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class RoleFilterPaginatedSpecification : Specification<Role>
{
    public RoleFilterPaginatedSpecification(int skip, int take, int orgId)
    {
        Query
            .Where(r => r.OrgId == orgId)
            .Skip(skip)
            .Take(take);

    }
}
