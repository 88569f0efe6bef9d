/*
 * Finds the ApplicationDomain link row for one application and domain pair, and loads both its
 * Domain and its Application navigation properties.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class ApplicationDomainSpecification : Specification<ApplicationDomain>
    {
        public ApplicationDomainSpecification(int applicationId, int domainId)
        {
            Query
                .Where(x => x.ApplicationId == applicationId && x.DomainId == domainId)
                .Include(x => x.Domain)
                .Include(x => x.Application);
        }
    }
}
