/*
 * Selects every AuthenticationWorkflow whose OrgId equals the given organisation id, without
 * paging or loading related data.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications
{
    public class AuthenticationWorkflowByOrgIdSpecification : Specification<AuthenticationWorkflow>
    {
        public AuthenticationWorkflowByOrgIdSpecification(int orgId)
        {
            Query
                .Where(i => i.OrgId == orgId);
        }
    }
}
