/*
 * Selects policies on the application that do not target all users and have no user row, include
 * or exclude, for this identity source and identifier. Group assignments and workflow steps are
 * loaded.
 */
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

internal class ConditionalAccessPolicyPotentiallyAssignedSpecification : Specification<ConditionalAccessPolicy>
{
    public ConditionalAccessPolicyPotentiallyAssignedSpecification(int orgId, int applicationId, int identitySourceId, string identifier)
    {
        _ = Query
            .Include(x => x.GroupAssignments)
            .Include(x => x.AuthenticationWorkflow)
                .ThenInclude(x => x.AuthenticationWorkflowSteps)
            .Where(x => (x.Applications.Any(x => x.ApplicationId == applicationId) || (x.OrgId == orgId && x.AllApplications))
                    && (!x.UserAssignments.Any(x => x.IdentitySourceId == identitySourceId && x.Identifier == identifier && !x.Exclude))
                    && (!x.UserAssignments.Any(x => x.IdentitySourceId == identitySourceId && x.Identifier == identifier && x.Exclude))
                    && (!x.AllUsers)
            );
    }
}
