/*
 * Finds users holding an identity with the given identity source id and user principal name, with
 * Roles loaded.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class UserByUpnAndIdentitySourceIdWithRolesSpecification : Specification<User>
{
    public UserByUpnAndIdentitySourceIdWithRolesSpecification(int identitySourceId, string upn, bool includeUserIdentities)
    {
        Query
            .Where(x => x.UserIdentities.Any(x => x.IdentitySourceId == identitySourceId && x.UserPrincipalName == upn))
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
