using ApplicationCore.Authorization;
using ApplicationCore.Interfaces;

namespace ApplicationCore.Entities;

/// <summary>
/// The ordered steps a user passes when a conditional access policy requires MFA. Workflows are
/// top-level objects of an organisation, so only a system scope permission reaches them.
/// </summary>
public class AuthenticationWorkflow : IObjectAuthPropertyCheck
{
    public int AuthenticationWorkflowId { get; set; }
    public int OrgId { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public List<AuthenticationWorkflowStep> AuthenticationWorkflowSteps { get; set; }

    /// <summary>
    /// The policies that use this workflow; a workflow in use cannot be deleted.
    /// </summary>
    public List<ConditionalAccessPolicy> ConditionalAccessPolicies { get; set; }

    public string GetAuthObjectType()
    {
        return "AWF";
    }

    public string GetAuthObjectId()
    {
        return AuthenticationWorkflowId.ToString();
    }

    public string GetAuthObjectOrgId()
    {
        return OrgId.ToString();
    }

    public Task<bool> IsObjectWithinPermissionScope(List<PermissionScope> permissionScopes)
    {
        return PermissionScope.AnyIsSystemScope(permissionScopes);
    }
}
