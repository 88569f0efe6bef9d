/*
 * A token product whose type is set to DeviceFingerprintToken on construction.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

public class DeviceFingerprintTokenProduct : TokenProduct
{
    public DeviceFingerprintTokenProduct()
    {
        TokenProductType = TokenProductType.DeviceFingerprintToken;
    }
}
