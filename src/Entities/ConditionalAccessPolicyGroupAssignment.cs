namespace ApplicationCore.Entities;

/// <summary>
/// This class represents a group assignment to a conditional access policy.
/// </summary>
public class ConditionalAccessPolicyGroupAssignment
{
    public int ConditionalAccessPolicyId { get; set; }
    public int IdentitySourceId { get; set; }
    public string Identifier { get; set; }
    /// <summary>
    /// When set, the matching group is excluded from the policy rather than included.
    /// </summary>
    public bool Exclude { get; set; } // whether to exclude the assignment from the policy
}
