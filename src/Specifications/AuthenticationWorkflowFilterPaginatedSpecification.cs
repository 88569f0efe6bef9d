/*
 * Pages one organisation's AuthenticationWorkflows and loads each workflow's
 * AuthenticationWorkflowSteps; the filter, include and paging are added as separate Query calls.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications
{
    public class AuthenticationWorkflowFilterPaginatedSpecification : Specification<AuthenticationWorkflow>
    {
        public AuthenticationWorkflowFilterPaginatedSpecification(int skip, int take, int orgId)
        {
            Query.Where(x => x.OrgId == orgId);

            Query.Include(x => x.AuthenticationWorkflowSteps);

            Query.Skip(skip).Take(take);
        }
    }
}
