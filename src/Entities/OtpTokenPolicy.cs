using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

public class OtpTokenPolicy : Policy
{
    protected OtpTokenPolicy()
    {
    }

    public OtpTokenPolicy(int orgId, string name, string description, PolicyStatus status)
        : base(PolicyType.OtpToken, orgId, name, description, status)
    {
    }

    /// <summary>
    /// Whether SafeID QR codes and app tokens are protected by a password, sent to the user apart.
    /// </summary>
    public bool QREncrypted { get; set; }

    public int QRPassLength { get; set; }

    /// <summary>
    /// Six single digits: numerals, lower case, upper case, specials, consecutive-letter limit,
    /// repeat limit (see SafeIdService.GenerateRandomPassword).
    /// </summary>
    public string QRPassComplexity { get; set; }

    public static OtpTokenPolicy GetDefaultOtpTokenPolicy(Organisation organisation)
    {
        return new OtpTokenPolicy(organisation.OrgId, "Default OTP Token Policy", "Default OTP token policy", PolicyStatus.Enabled)
        {
            IsDefault = true,
            QREncrypted = false,
            QRPassLength = 12,
            QRPassComplexity = "222232"
        };
    }
}
