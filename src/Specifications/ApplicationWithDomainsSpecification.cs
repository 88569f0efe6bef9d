/*
 * Selects the Application with the given ApplicationId and loads its Domains collection alongside
 * it.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class ApplicationWithDomainsSpecification : Specification<Application>
    {
        public ApplicationWithDomainsSpecification(int applicationId)
        {
            Query
                .Where(i => i.ApplicationId == applicationId)
                .Include(x => x.Domains);
        }
    }
}
