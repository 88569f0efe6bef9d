/*
 * Finds service providers whose ServiceProviderGuid equals the given string. The Application
 * navigation and the ServiceProviderAttributes collection are loaded with the same query.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class ServiceProviderByGuidWithApplicationAndAttributesSpecification : Specification<ServiceProvider>
{
    public ServiceProviderByGuidWithApplicationAndAttributesSpecification(string serviceProviderGuid)
    {
        Query
            .Where(i => i.ServiceProviderGuid == serviceProviderGuid)
            .Include(x=>x.Application)
            .Include(x => x.ServiceProviderAttributes);
    }
}
