/*
 * Contract that fetches an X.509 certificate selected by a SystemCertificateType value.
 */
using System.Security.Cryptography.X509Certificates;
using ApplicationCore.Enums;

namespace ApplicationCore.Interfaces;

public interface ISystemCertificateService
{
    Task<X509Certificate2> GetSystemCertificateByType(SystemCertificateType type);
}
