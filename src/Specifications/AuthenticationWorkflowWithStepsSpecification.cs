/*
 * Selects the AuthenticationWorkflow with the given id and loads its AuthenticationWorkflowSteps
 * collection, so the workflow comes back together with its steps.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications
{
    public class AuthenticationWorkflowWithStepsSpecification : Specification<AuthenticationWorkflow>
    {
        public AuthenticationWorkflowWithStepsSpecification(int authenticationWorkflowId)
        {
            Query
                .Where(x => x.AuthenticationWorkflowId == authenticationWorkflowId);

            Query.Include(x => x.AuthenticationWorkflowSteps);
        }
    }
}
