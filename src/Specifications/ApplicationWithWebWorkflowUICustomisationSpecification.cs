/*
 * Selects the Application with the given id and loads its WebWorkflowUICustomisations collection,
 * so the customisations come back with it.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class ApplicationWithWebWorkflowUICustomisationSpecification : Specification<Application>
    {
        public ApplicationWithWebWorkflowUICustomisationSpecification(int applicationId)
        {
            Query
                .Where(i => i.ApplicationId == applicationId)
                .Include(x => x.WebWorkflowUICustomisations);
        }
    }
}
