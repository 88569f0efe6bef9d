/*
 * Finds users holding an identity with the given identity source id and IdentityUUID, with Roles
 * loaded.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class UserByUuidAndIdentitySourceIdWithRolesSpecification : Specification<User>
{
    public UserByUuidAndIdentitySourceIdWithRolesSpecification(int identitySourceId, string uuid, bool includeUserIdentities)
    {
        Query
            .Where(x => x.UserIdentities.Any(x => x.IdentitySourceId == identitySourceId && x.IdentityUUID == uuid))
            .Include(x => x.Roles);

        // The filter reads UserIdentities either way; this flag only decides whether they are also
        // loaded onto the result.
        if (includeUserIdentities)
        {
            Query
                .Include(x => x.UserIdentities);
        }
    }
}
