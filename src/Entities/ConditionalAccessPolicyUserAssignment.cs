namespace ApplicationCore.Entities;

/// <summary>
/// This class represents a user assignment to a conditional access policy.
/// </summary>
public class ConditionalAccessPolicyUserAssignment
{
    public int ConditionalAccessPolicyId { get; set; }
    public int IdentitySourceId { get; set; }
    public string Identifier { get; set; }
    /// <summary>
    /// When set, the matching user is excluded from the policy rather than included.
    /// </summary>
    public bool Exclude { get; set; } // whether to exclude the assignment from the policy
}
