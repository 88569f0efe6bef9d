/*
 * Loads the domain with the given id together with its Applications collection, so callers can
 * read or change its application links.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class DomainWithApplicationsByDomainIdSpecification : Specification<Domain>
{
    public DomainWithApplicationsByDomainIdSpecification(int domainId)
    {
        Query
            .Where(x => x.DomainId == domainId)
            .Include(x => x.Applications)
            ;
    }
}
