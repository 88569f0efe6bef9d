/*
 * Selects the permissions attached directly to the role with the given RoleId; no user or role
 * data is loaded.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications;
public class PermissionsByRoleIdSpecification : Specification<Permission>
{
    public PermissionsByRoleIdSpecification(int roleId)
    {
        Query.
            Where(x => x.RoleId == roleId);
    }
}
