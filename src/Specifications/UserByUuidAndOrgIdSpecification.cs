/*
 * Selects users in the given organisation having any identity with this UUID, from any identity
 * source, and loads their Organisation.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class UserByUuidAndOrgIdSpecification : Specification<User>
{
    public UserByUuidAndOrgIdSpecification(int orgId, string uuid)
    {
        Query
            .Where(x => x.OrgId == orgId && x.UserIdentities.Any(x => x.IdentityUUID == uuid))
            .Include(x => x.Organisation);
    }
}
