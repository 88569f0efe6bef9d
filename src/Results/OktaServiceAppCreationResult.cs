namespace ApplicationCore.Results;
/// <summary>
/// Jwk holds the key for the new service app and is returned only at creation.
/// </summary>
public class OktaServiceAppCreationResult
{
    public string ClientId { get; set; }

    /// <summary>
    /// This will only be returned on app creation, but we need to store this within the SafeID token management system
    /// We should only ever have to retrieve this once!!!
    /// </summary>
    public Microsoft.IdentityModel.Tokens.JsonWebKey Jwk { get; set; }
}
