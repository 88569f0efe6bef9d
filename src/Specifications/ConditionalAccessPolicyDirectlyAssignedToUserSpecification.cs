/*
 * Selects the access policies that name this user explicitly for this application. A policy
 * qualifies if it targets the application, either through a direct link or because it belongs to
 * the org and covers all applications. It must also hold an include row for the user, hold no
 * exclude row for the user, and not target all users. Group assignments and workflow steps are
 * loaded with it.
 */
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class ConditionalAccessPolicyDirectlyAssignedToUserSpecification : Specification<ConditionalAccessPolicy>
{
    public ConditionalAccessPolicyDirectlyAssignedToUserSpecification(int orgId, int applicationId, int identitySourceId, string identifier)
    {
        _ = Query
            .Include(x => x.GroupAssignments)
            .Include(x => x.AuthenticationWorkflow)
                .ThenInclude(x => x.AuthenticationWorkflowSteps)
            .Where(x => (x.Applications.Any(x => x.ApplicationId == applicationId) || (x.OrgId == orgId && x.AllApplications))
                && x.UserAssignments.Any(x => x.IdentitySourceId == identitySourceId && x.Identifier == identifier && !x.Exclude)
                && (!x.UserAssignments.Any(x => x.IdentitySourceId == identitySourceId && x.Identifier == identifier && x.Exclude))
                && (!x.AllUsers)
            );
    }
}
