/*
 * Matches all service providers owned by the given organization id, without loading any related
 * entities.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class ServiceProviderFilterSpecification : Specification<ServiceProvider>
{
    public ServiceProviderFilterSpecification(int orgId)
    {
        Query
            .Where(x => x.OrgId == orgId);
    }
}
