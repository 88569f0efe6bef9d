/*
 * Selects every identity provider of one organisation, unpaged and with no related entities
 * loaded.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class IdentityProviderFilterSpecification : Specification<IdentityProvider>
{
    public IdentityProviderFilterSpecification(int orgId)
    {
        Query.Where(i => i.OrgId == orgId);
    }
}
