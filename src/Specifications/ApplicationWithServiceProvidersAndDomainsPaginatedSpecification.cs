/*
 * Pages one organisation's Applications with skip then take, and loads both the ServiceProviders
 * and Domains collections for each application on the returned page.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications
{
    public class ApplicationWithServiceProvidersAndDomainsPaginatedSpecification : Specification<Application>
    {
        public ApplicationWithServiceProvidersAndDomainsPaginatedSpecification(int skip, int take, int orgId)
        {
            Query
                .Where(i => i.OrgId == orgId)
                .Skip(skip).Take(take)
                .Include(x => x.ServiceProviders)
                
                .Include(x => x.Domains);
        }
    }
}
