namespace ApplicationCore.Entities;

/// <summary>
/// The token data sent (as JSON) to the SafeID App Service. Exactly one of Secret (Base32) and
/// EncryptedSecret (when the token is password protected) is set. Not stored.
/// </summary>
public class SafeIdAppToken
{
    public string Issuer { get; set; }

    public string AccountName { get; set; }

    public string SerialNumber { get; set; }

    /// <summary>
    /// "TOTP" or "HOTP".
    /// </summary>
    public string Algorithm { get; set; }

    public string HmacHash { get; set; }

    public int Digits { get; set; }

    public int Period { get; set; }

    public int Counter { get; set; }

    public string Secret { get; set; }

    public string EncryptedSecret { get; set; }
}
