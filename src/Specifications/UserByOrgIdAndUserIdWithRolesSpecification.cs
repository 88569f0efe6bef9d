/*
 * Selects the user matching both OrgId and UserId with Roles loaded, so a UserId belonging to
 * another organisation yields nothing.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class UserByOrgIdAndUserIdWithRolesSpecification : Specification<User>
{
    public UserByOrgIdAndUserIdWithRolesSpecification(int orgId, int userId)
    {
        Query
            .Where(x => x.OrgId == orgId && x.UserId == userId)
            .Include(x => x.Roles);
    }
}
