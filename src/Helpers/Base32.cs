using OtpNet;

namespace ApplicationCore.Helpers;

/// <summary>
/// Base32 (RFC 4648) text of OATH secrets.
/// </summary>
public static class Base32
{
    public static byte[] FromBase32(string base32)
    {
        return Base32Encoding.ToBytes(base32);
    }
}
