using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

public class OathOtpTokenProduct : TokenProduct
{
    public OathOtpTokenProduct()
    {
        TokenProductType = TokenProductType.OathOtpToken;
    }

    /// <summary>
    /// "TOTP" or "HOTP".
    /// </summary>
    public string Algorithm { get; set; }

    /// <summary>
    /// "SHA1", "SHA256" or "SHA512", matched ignoring case.
    /// </summary>
    public string HmacHash { get; set; }

    public int OtpDigits { get; set; }

    /// <summary>
    /// The TOTP time step in seconds.
    /// </summary>
    public int TimeInterval { get; set; }
}
