/*
 * Finds Applications that own any service provider whose ServiceProviderGuid matches clientId,
 * lowercasing both sides so letter case is ignored.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class ApplicationByServiceProviderGuidSpecification : Specification<Application>
    {
        public ApplicationByServiceProviderGuidSpecification(string clientId)
        {
            Query.Where(i => i.ServiceProviders.Any(x => x.ServiceProviderGuid.ToLower() == clientId.ToLower()));
        }
    }
}
