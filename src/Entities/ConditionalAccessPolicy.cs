using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

/// <summary>
/// The ConditionalAccessPolicy class represents a CA policy within this application.
/// This is not to be confused with the ConditionalAccessPolicy object in Azure Active Directory, which is a CA policy that is managed in Azure Active Directory.
/// </summary>
public class ConditionalAccessPolicy : Policy
{
    public ConditionalAccessPolicy(int orgId, string name, string description, PolicyStatus status) : base(
        PolicyType.ConditionalAccess, orgId, name, description, status)
    {
    }

    protected ConditionalAccessPolicy()
    {
    }

    public bool AllApplications { get; set; } = false;

    public bool AllUsers { get; set; } = false;

    /// <summary>
    /// Indicates whether the API should return an error if the assessment of the policy should fail for the user.
    /// </summary>
    public ConditionalAccessPolicyAssessment Assessment { get; set; } = ConditionalAccessPolicyAssessment.Error;

    /// <summary>
    /// The authentication workflow to use for the policy.
    /// </summary>
    public int? AuthenticationWorkflowId { get; set; } = null;

    /// <summary>
    /// The authentication workflow associated with the policy.
    /// </summary>
    public AuthenticationWorkflow AuthenticationWorkflow { get; set; }

    /// <summary>
    /// List of applications that the policy applies to.
    /// </summary>
    public List<Application> Applications { get; set; }

    /// <summary>
    /// List of user assignments for the policy.
    /// </summary>
    public List<ConditionalAccessPolicyUserAssignment> UserAssignments { get; set; }

    /// <summary>
    /// List of group assignments for the policy.
    /// </summary>
    public List<ConditionalAccessPolicyGroupAssignment> GroupAssignments { get; set; }
}
