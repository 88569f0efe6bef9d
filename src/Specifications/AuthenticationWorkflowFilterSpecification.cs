/*
 * Selects all AuthenticationWorkflows in the given organisation; it is the unpaged counterpart of
 * AuthenticationWorkflowFilterPaginatedSpecification and has no includes.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications
{
    public class AuthenticationWorkflowFilterSpecification : Specification<AuthenticationWorkflow>
    {
        public AuthenticationWorkflowFilterSpecification(int orgId)
        {
            Query.Where(x => x.OrgId == orgId);
        }
    }
}
