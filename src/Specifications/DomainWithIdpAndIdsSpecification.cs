/*
 * Fetches one domain by id with its identity providers and identity sources loaded; the order of
 * the Include and Where calls does not change the query.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class DomainWithIdpAndIdsSpecification : Specification<Domain>
{
    public DomainWithIdpAndIdsSpecification(int domainId)
    {
        Query.Include(x => x.IdentityProviders);
        Query.Include(x => x.IdentitySources);
        Query.Where(x => x.DomainId == domainId);
    }
}
