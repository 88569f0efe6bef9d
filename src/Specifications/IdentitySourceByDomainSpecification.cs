/*
 * Finds identity sources that have a domain whose FQDN matches the given name, ignoring letter
 * case by lowering both sides.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class IdentitySourceByDomainSpecification : Specification<IdentitySource>
{
    public IdentitySourceByDomainSpecification(string domain)
    {
        Query.Where(i =>
            i.Domains.Any(x => x.FQDN.ToLower() == domain.ToLower())
        );
    }
}
