namespace ApplicationCore.Entities;

/// <summary>
/// A group of an identity source assigned to a licence assignment policy.
/// </summary>
public class LicenseAssignmentPolicyGroupAssignment
{
    public int Id { get; set; }
    public int IdentitySourceId { get; set; }

    /// <summary>
    /// The group's id in its identity source.
    /// </summary>
    public string Identifier { get; set; }
}
