namespace ApplicationCore.Entities;

/// <summary>
/// One authenticator (token) that the user may pick for an auth method.
/// </summary>
public class AuthenticatorOption
{
    public string AuthenticatorId { get; set; }
    public string AuthenticatorName { get; set; }
}
