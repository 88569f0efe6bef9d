using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

/// <summary>
/// The values read from a decrypted licence key.
/// </summary>
public class LicenseKeyData
{
    public byte ByteVersion { get; set; }
    public LicenseType LicenseType { get; set; }
    public bool IsTrial { get; set; }
    public int TokenLimit { get; set; }
}
