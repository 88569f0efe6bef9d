/*
 * Matches the customisation with the given id and eager-loads its Applications collection through
 * Include. This lets callers read the linked applications without loading them separately.
 */
using ApplicationCore.Entities;
using ApplicationCore.Helpers;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class WebWorkflowUICustomisationWithApplicationsByIdSpecification : Specification<WebWorkflowUICustomisation>
{
    public WebWorkflowUICustomisationWithApplicationsByIdSpecification(int webWorkflowUICustomisationId)
    {
        Query
            .Where(x => x.WebWorkflowUICustomisationId == webWorkflowUICustomisationId)
            .Include(x => x.Applications);
    }
}
