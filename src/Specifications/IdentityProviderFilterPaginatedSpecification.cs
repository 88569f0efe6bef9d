/*
 * Returns one page of an organisation's identity providers: skip rows are passed over, then at
 * most take rows are returned.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class IdentityProviderFilterPaginatedSpecification : Specification<IdentityProvider>
{
    public IdentityProviderFilterPaginatedSpecification(int skip, int take, int orgId)
    {
        Query.Where(i => i.OrgId == orgId)
            .Skip(skip)
            .Take(take);
    }
}
