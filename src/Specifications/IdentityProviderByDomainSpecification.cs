/*
 * Finds identity providers that have a domain with the given name, comparing FQDNs without regard
 * to case by lowering both sides.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class IdentityProviderByDomainSpecification : Specification<IdentityProvider>
{
    public IdentityProviderByDomainSpecification(string domain)
    {
        Query.Where(i =>
            i.Domains.Any(x => x.FQDN.ToLower() == domain.ToLower())
        );
    }
}
