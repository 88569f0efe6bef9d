/*
 * Loads the policies with the given PolicyId, together with their application links and their user
 * and group assignments.
 */
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class ConditionalAccessPolicyWithApplicationsAndAssignmentsByPolicySpecification : Specification<ConditionalAccessPolicy>
{
    public ConditionalAccessPolicyWithApplicationsAndAssignmentsByPolicySpecification(int policyId)
    {
        _ = Query
            .Where(x => x.PolicyId == policyId)
            .Include(x => x.Applications)
            .Include(x => x.UserAssignments)
            .Include(x => x.GroupAssignments);
    }
}
