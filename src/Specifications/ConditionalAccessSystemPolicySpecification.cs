/*
 * Selects the org's policies that target both all users and all applications, loading the workflow
 * and its steps.
 */
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

internal class ConditionalAccessSystemPolicySpecification : Specification<ConditionalAccessPolicy>
{
    public ConditionalAccessSystemPolicySpecification(int orgId)
    {
        _ = Query
            .Where(x => x.OrgId == orgId && x.AllUsers == true && x.AllApplications == true)
            .Include(x => x.AuthenticationWorkflow)
                .ThenInclude(x => x.AuthenticationWorkflowSteps);
    }
}
