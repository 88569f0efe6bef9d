/*
 * Returns one page of an organisation's groups with their roles, identity source and membership
 * subscription loaded.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class GroupFilterPaginatedSpecification : Specification<Group>
{
    public GroupFilterPaginatedSpecification(int skip, int take, int orgId)
    {
        Query.Where(x => x.OrgId == orgId);
        Query.Include(x => x.Roles);
        Query.Include(x => x.IdentitySource);
        Query.Include(x => x.MembershipSubscription);
        // For example, skip 20 and take 10 pass over twenty groups and return at most ten.
        Query.Skip(skip).Take(take);
    }
}
