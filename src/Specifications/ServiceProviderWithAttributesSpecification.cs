/*
 * Selects the service provider with the given ServiceProviderId and eager-loads its
 * ServiceProviderAttributes collection. No other navigations are included.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class ServiceProviderWithAttributesSpecification : Specification<ServiceProvider>
{
    public ServiceProviderWithAttributesSpecification(int serviceProviderId)
    {
        Query
            .Where(i => i.ServiceProviderId == serviceProviderId)
            .Include(x => x.ServiceProviderAttributes);
    }
}
