namespace ApplicationCore.Entities.AzureAuthenticationMethods;

/// <summary>
/// A FIDO2 security key method of a directory user. Keys registered here are named
/// "serial/...", which is how a token's key is found.
/// </summary>
public class AzureFido2AuthenticationMethod
{
    public string Id { get; set; }

    public string DisplayName { get; set; }
}
