/*
 * Selects the AuthenticationWorkflow with the given id and loads its ConditionalAccessPolicies
 * collection. The class is internal, so only code in the same assembly can construct it.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Specifications
{
    internal class AuthenticationWorkflowWithConditionalAccessPoliciesByAuthenticationWorkflowIdSpecification : Specification<AuthenticationWorkflow>
    {
        public AuthenticationWorkflowWithConditionalAccessPoliciesByAuthenticationWorkflowIdSpecification(int authenticationWorkflowId)
        {
            Query
                .Where(x => x.AuthenticationWorkflowId == authenticationWorkflowId);

            Query.Include(x => x.ConditionalAccessPolicies);
        }
    }
}
