/*
 * Selects the groups of one identity source and loads two levels: each group's roles and, through
 * ThenInclude, the permissions of each role.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class GroupWithPermissionsByIdentitySourceIdSpecification : Specification<Group>
{
    public GroupWithPermissionsByIdentitySourceIdSpecification(int identitySourceId)
    {
        Query.Where(x => x.IdentitySourceId == identitySourceId);
        Query.Include(x => x.Roles)
            .ThenInclude(x => x.Permissions);
    }
}
