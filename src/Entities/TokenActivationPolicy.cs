using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

/// <summary>
/// Token activation code rules for an organisation, or for one identity source when
/// IdentitySourceId is set.
/// </summary>
public class TokenActivationPolicy : Policy
{
    protected TokenActivationPolicy()
    {
    }

    public TokenActivationPolicy(int orgId, string name, string description, PolicyStatus status)
        : base(PolicyType.TokenActivationPolicy, orgId, name, description, status)
    {
    }

    public int? IdentitySourceId { get; set; }

    public IdentitySource IdentitySource { get; set; }

    /// <summary>
    /// Whether users may ask for an activation code to be sent to them.
    /// </summary>
    public bool AllowUsersToRequestActivationCode { get; set; }

    /// <summary>
    /// Text shown to users who need an activation code.
    /// </summary>
    public string ContactInformationForActivation { get; set; }

    /// <summary>
    /// Whether a code is emailed as soon as a user self-registers a token.
    /// </summary>
    public bool SendActivationCodeAfterSelfRegister { get; set; }

    public static TokenActivationPolicy GetDefaultTokenActivationPolicy(Organisation organisation)
    {
        return new TokenActivationPolicy(organisation.OrgId, "Default Token Activation Policy",
            "Default token activation policy", PolicyStatus.Enabled)
        {
            IsDefault = true,
            AllowUsersToRequestActivationCode = true,
            ContactInformationForActivation = "Please contact your administrator for an activation code",
            SendActivationCodeAfterSelfRegister = false
        };
    }
}
