namespace ApplicationCore.Entities;

/// <summary>
/// One auth method offered for the current workflow step, as the agent shows it.
/// </summary>
public class AuthenticationMethodOption
{
    public string AuthCode { get; set; }
    public string AuthMethodName { get; set; }
    public string Prompt { get; set; }
    public bool AuthenticatorRespondsInBand { get; set; }
    public string InputType { get; set; }
    public bool ResetPossible { get; set; }
    public string? ResetLink { get; set; }
    public string? ResetLinkText { get; set; }
    /// <summary>
    /// True when the user has no token for this method; Prompt then says why.
    /// </summary>
    public bool NoActiveTokensAssigned { get; set; }
    public List<AuthenticatorOption>? AuthenticatorOptions { get; set; }
    public bool AuthenticatorChangeRequiresReload { get; set; }
    public bool ShowEnrollmentLink { get; set; }
    public bool RequiresPin { get; set; }
    public bool SelfRegistrationAllowed { get; set; }
}
