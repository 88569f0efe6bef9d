/*
 * Loads the identity source with the given id together with its token profiles; an id that matches
 * nothing yields no result.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;
public class IdentitySourceWithTokenProfilesSpecification : Specification<IdentitySource>
{
    public IdentitySourceWithTokenProfilesSpecification(int identitySourceId)
    {
        Query.Where(x => x.IdentitySourceId == identitySourceId);
        Query.Include(x => x.TokenProfiles);
    }
}
