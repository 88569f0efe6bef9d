using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

/// <summary>
/// A key pair the system holds for one purpose; PrivateKey is an RSA private key (PKCS#1 bytes).
/// </summary>
public class SystemKeyPair
{
    public int SystemKeyPairId { get; set; }
    public SystemKeyPairType SystemKeyPairType { get; set; }
    public byte[] PrivateKey { get; set; }
}
