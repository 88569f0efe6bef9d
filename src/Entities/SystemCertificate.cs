using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

/// <summary>
/// A certificate the system holds for one purpose.
/// </summary>
public class SystemCertificate
{
    public int SystemCertificateId { get; set; }
    public SystemCertificateType SystemCertificateType { get; set; }
}
