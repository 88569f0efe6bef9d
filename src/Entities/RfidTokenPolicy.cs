using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

/// <summary>
/// RFID token rules for an organisation, or for one identity source when IdentitySourceId is set.
/// </summary>
public class RfidTokenPolicy : Policy
{
    protected RfidTokenPolicy()
    {
    }

    /// <summary>
    /// PinRequired, SelfRegistrationAllowed and ActivationRequired start false. Of the code here,
    /// only the default factory turns PinRequired on.
    /// </summary>
    public RfidTokenPolicy(int orgId, string name, string description, PolicyStatus status)
        : base(PolicyType.RfidTokenPolicy, orgId, name, description, status)
    {
    }

    public int? IdentitySourceId { get; set; }

    public IdentitySource IdentitySource { get; set; }

    public bool PinRequired { get; set; }

    public bool SelfRegistrationAllowed { get; set; }

    public bool ActivationRequired { get; set; }

    /// <summary>
    /// The default requires a PIN, forbids self-registration and needs no activation.
    /// IdentitySourceId stays null, so it applies org-wide.
    /// </summary>
    public static RfidTokenPolicy GetDefaultRfidTokenPolicy(Organisation organisation)
    {
        return new RfidTokenPolicy(organisation.OrgId, "Default RFID Token Policy", "Default RFID token policy", PolicyStatus.Enabled)
        {
            IsDefault = true,
            PinRequired = true,
            SelfRegistrationAllowed = false,
            ActivationRequired = false
        };
    }
}
