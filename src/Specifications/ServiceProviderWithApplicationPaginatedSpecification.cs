/*
 * Returns one page of an organization's service providers with Application loaded. Skip runs
 * before Take, so skip 10 and take 5 give matches 11 to 15.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class ServiceProviderWithApplicationPaginatedSpecification : Specification<ServiceProvider>
{
    public ServiceProviderWithApplicationPaginatedSpecification(int skip, int take, int orgId)
    {
        Query
            .Where(i => i.OrgId == orgId)
            .Skip(skip)
            .Take(take)
            .Include(x => x.Application);
    }
}
