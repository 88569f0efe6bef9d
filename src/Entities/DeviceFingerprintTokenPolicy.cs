/*
 * A policy for device fingerprint tokens with switches for PIN, self-registration and activation;
 * a static helper builds an organisation's enabled default.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

/// <summary>
/// Device fingerprint token rules for an organisation, or for one identity source when
/// IdentitySourceId is set.
/// </summary>
public class DeviceFingerprintTokenPolicy : Policy
{
    protected DeviceFingerprintTokenPolicy()
    {
    }

    public DeviceFingerprintTokenPolicy(int orgId, string name, string description, PolicyStatus status, bool pinRequired)
        : base(PolicyType.DeviceFingerprintTokenPolicy, orgId, name, description, status)
    {
        PinRequired = pinRequired;
    }

    /// <summary>
    /// Neither the constructor nor the default helper sets this, so the policies they create apply
    /// to the whole organisation.
    /// </summary>
    public int? IdentitySourceId { get; set; }

    public IdentitySource IdentitySource { get; set; }

    public bool PinRequired { get; set; }

    /// <summary>
    /// Neither this flag nor ActivationRequired is a constructor argument, so they stay false
    /// unless set afterwards.
    /// </summary>
    public bool SelfRegistrationAllowed { get; set; }

    public bool ActivationRequired { get; set; }

    /// <summary>
    /// The default requires a PIN, turns off self-registration and activation, and is marked
    /// IsDefault.
    /// </summary>
    public static DeviceFingerprintTokenPolicy GetDefaultDeviceFingerprintTokenPolicy(Organisation organisation)
    {
        return new DeviceFingerprintTokenPolicy(organisation.OrgId, "Default Device Fingerprint Token Policy",
            "Default device fingerprint token policy", PolicyStatus.Enabled, pinRequired: true)
        {
            IsDefault = true,
            SelfRegistrationAllowed = false,
            ActivationRequired = false
        };
    }
}
