/*
 * Uses the same case-insensitive FQDN match as the plain domain lookup, but also loads the
 * organisation of each matching provider.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class IdentityProviderByDomainWithOrganisationSpecification : Specification<IdentityProvider>
{
    public IdentityProviderByDomainWithOrganisationSpecification(string domain)
    {
        Query.Where(i => i.Domains.Any(x => x.FQDN.ToLower() == domain.ToLower()));
        Query.Include(x => x.Organisation);
    }
}
