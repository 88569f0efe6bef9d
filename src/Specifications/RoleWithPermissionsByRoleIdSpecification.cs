/*
 * Looks up roles by RoleId and eager-loads their Permissions collection, so callers can read
 * permissions without a second query.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;
public class RoleWithPermissionsByRoleIdSpecification : Specification<Role>
{
    public RoleWithPermissionsByRoleIdSpecification(int roleId)
    {
        Query
            .Where(x => x.RoleId == roleId)
            .Include(x => x.Permissions);
    }
}
