/*
 * Matches enabled UI customisations linked to the given application through their Applications
 * collection. Disabled customisations are excluded even when linked.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class WebWorkflowUICustomisationByApplicationIdSpecification : Specification<WebWorkflowUICustomisation>
{
    public WebWorkflowUICustomisationByApplicationIdSpecification(int applicationId)
    {
        Query
            .Where(x => x.Applications.Any(x => x.ApplicationId == applicationId) && x.Enabled);
    }
}
