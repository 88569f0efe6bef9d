/*
 * Loads one group by id with its roles, but not the permissions of those roles.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class GroupWithRolesByGroupIdSpecification : Specification<Group>
{
    public GroupWithRolesByGroupIdSpecification(int groupId)
    {
        Query.Where(x => x.GroupId == groupId);
        Query.Include(x => x.Roles);
    }
}
