/*
 * Selects conditional access policies flagged AllUsers that are linked to the given application.
 * It loads each policy's AuthenticationWorkflow together with that workflow's
 * AuthenticationWorkflowSteps.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications
{
    internal class ConditionalAccessPolicyAllUsersByApplicationSpecification : Specification<ConditionalAccessPolicy>
    {
        public ConditionalAccessPolicyAllUsersByApplicationSpecification(int applicationId)
        {
            Query.Where(x => x.Applications.Any(x => x.ApplicationId == applicationId) && x.AllUsers);
            Query.Include(x => x.AuthenticationWorkflow).ThenInclude(x => x.AuthenticationWorkflowSteps);
        }
    }
}
