using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

/// <summary>
/// Grid card token rules for an organisation, or for one identity source when IdentitySourceId is
/// set. ChallengeLength and PasscodeLength are at least 2.
/// </summary>
public class GridCardTokenPolicy : Policy
{
    protected GridCardTokenPolicy()
    {
    }

    public GridCardTokenPolicy(int orgId, string name, string description, PolicyStatus policyStatus, bool pinRequired)
        : base(PolicyType.GridCardTokenPolicy, orgId, name, description, policyStatus)
    {
        PinRequired = pinRequired;
    }

    public int? IdentitySourceId { get; set; }

    public IdentitySource IdentitySource { get; set; }

    public bool PinRequired { get; set; }

    /// <summary>
    /// Number of cells asked for in a challenge.
    /// </summary>
    public int ChallengeLength { get; set; }

    /// <summary>
    /// Length of a free navigation passcode.
    /// </summary>
    public int PasscodeLength { get; set; }

    public bool AllowNavigationWrapping { get; set; }

    public static GridCardTokenPolicy GetDefaultGridCardTokenPolicy(Organisation organisation)
    {
        return new GridCardTokenPolicy(organisation.OrgId, "Default Grid Card Token Policy",
            "Default grid card token policy", PolicyStatus.Enabled, pinRequired: false)
        {
            IsDefault = true,
            ChallengeLength = 3,
            PasscodeLength = 4,
            AllowNavigationWrapping = false
        };
    }
}
