/*
 * Selects identity providers linked to the given identity source; providers whose IdentitySourceId
 * is null are left out by the HasValue check.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class IdentityProviderByIdentitySourceIdSpecification : Specification<IdentityProvider>
{
    public IdentityProviderByIdentitySourceIdSpecification(int identitySourceId)
    {
        Query.Where(x => x.IdentitySourceId.HasValue && x.IdentitySourceId.Value == identitySourceId);

    }
}
