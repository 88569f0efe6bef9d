using System.Text.Json;
using ApplicationCore.Entities.Fido;

namespace ApplicationCore.Entities;

/// <summary>
/// Entra's WebAuthn credential creation options for registering a FIDO2 key for a user.
/// </summary>
public class EntraCreationOptions
{
    public EntraPublicKeyCredentialCreationOptions PublicKey { get; set; }
}

public class EntraPublicKeyCredentialCreationOptions
{
    public string Challenge { get; set; }

    public FidoRelyingParty Rp { get; set; }

    public EntraPublicKeyCredentialUser User { get; set; }

    /// <summary>
    /// WebAuthn extensions by name, e.g. "hmacCreateSecret" or "credentialProtectionPolicy".
    /// </summary>
    public Dictionary<string, JsonElement> Extensions { get; set; }
}

public class EntraPublicKeyCredentialUser
{
    /// <summary>
    /// The user handle, base64url encoded.
    /// </summary>
    public string Id { get; set; }

    public string Name { get; set; }

    public string DisplayName { get; set; }
}
