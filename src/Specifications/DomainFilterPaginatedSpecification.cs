/*
 * Returns one page of an org's domains, loading their identity providers and identity sources.
 */
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class DomainFilterPaginatedSpecification : Specification<Domain>
{
    public DomainFilterPaginatedSpecification(int skip, int take, int orgId)
    {
        _ = Query
            .Where(x => x.OrgId == orgId)
            .Include(x => x.IdentityProviders)
            .Include(x => x.IdentitySources)
            .Skip(skip).Take(take);
    }
}
