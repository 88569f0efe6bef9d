namespace ApplicationCore.Entities;

/// <summary>
/// An OpenID Connect identity provider; the configuration endpoint holds the tenant id for Entra.
/// </summary>
public class OpendIdIdentityProvider : IdentityProvider
{
    public string OpenIdConfigurationEndpoint { get; set; }
}
