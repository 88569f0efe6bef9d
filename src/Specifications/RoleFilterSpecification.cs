/*
 * Matches every role in the given organization id, with no paging and no related data loaded.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class RoleFilterSpecification : Specification<Role>
{
    public RoleFilterSpecification(int orgId)
    {
        Query
            .Where(r => r.OrgId == orgId);
    }
}
