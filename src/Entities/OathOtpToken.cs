namespace ApplicationCore.Entities;

public class OathOtpToken : Token
{
    protected OathOtpToken()
    {
    }

    public OathOtpToken(int tokenProductId, int tokenStoreId, string serialNumber, byte[] secret,
        int timeSkewOrCounter, int orgId, bool assigned, int tokenConditionId, string assetNumber)
        : base(tokenProductId, tokenStoreId, serialNumber, orgId, assigned, tokenConditionId, assetNumber)
    {
        Secret = secret;
        TimeSkewOrCounter = timeSkewOrCounter;
    }

    public byte[] Secret { get; set; }

    /// <summary>
    /// For TOTP the token's clock drift in whole time steps; for HOTP the counter.
    /// </summary>
    public int TimeSkewOrCounter { get; set; }
}
