/*
 * A token that holds a device's TOTP key; the public constructor always creates it unassigned and
 * with no asset number.
 */
namespace ApplicationCore.Entities;

public class DeviceFingerprintToken : Token
{
    protected DeviceFingerprintToken()
    {
    }

    public DeviceFingerprintToken(int tokenProductId, int tokenStoreId, string serialNumber, byte[] secret,
        int orgId, int tokenConditionId)
        : base(tokenProductId, tokenStoreId, serialNumber, orgId, false, tokenConditionId, null)
    {
        // The key array is stored as the caller passed it.
        Secret = secret;
    }

    /// <summary>
    /// The TOTP key of the device.
    /// </summary>
    public byte[] Secret { get; set; }
}
