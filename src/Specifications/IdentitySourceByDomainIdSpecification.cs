/*
 * Selects identity sources that have the domain with the given id; the class is internal, so it is
 * usable only within this assembly.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

internal class IdentitySourceByDomainIdSpecification : Specification<IdentitySource>
{
    public IdentitySourceByDomainIdSpecification(int domainId)
    {
        Query.Where(i =>
            i.Domains.Any(x => x.DomainId == domainId)
        );
    }
}
