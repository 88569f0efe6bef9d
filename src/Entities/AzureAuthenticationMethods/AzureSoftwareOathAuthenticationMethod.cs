namespace ApplicationCore.Entities.AzureAuthenticationMethods;

/// <summary>
/// A software OATH token method of a directory user.
/// </summary>
public class AzureSoftwareOathAuthenticationMethod
{
    public string Id { get; set; }

    /// <summary>
    /// The token's Base32 secret.
    /// </summary>
    public string SecretKey { get; set; }
}
