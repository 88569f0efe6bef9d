/*
 * Selects roles in one organization that have at least one user with an identity whose
 * IdentityUUID equals the given uuid.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class RoleByUuidAndOrgSpecification : Specification<Role>
{
    public RoleByUuidAndOrgSpecification(string uuid, int orgId)
    {
        Query
            .Where(x => x.Users.Any(_ => _.UserIdentities.Any(z => z.IdentityUUID == uuid)) 
                        && x.OrgId == orgId);
    }
}
