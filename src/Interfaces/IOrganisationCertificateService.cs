/*
 * Manages an organisation's X509Certificate2 certificates. Get and delete take a thumbprint, add
 * takes the certificate, and listings come back as string pairs or as
 * OrganisationCertificateSummary objects.
 */
using ApplicationCore.Entities;
using System.Security.Cryptography.X509Certificates;

namespace ApplicationCore.Interfaces;

public interface IOrganisationCertificateService
{
    Task<X509Certificate2> GetCertificate(int orgId, string thumbprint);
    Task AddCertificate(int orgId, X509Certificate2 certificate);
    Task<List<Tuple<string, string>>> GetCertificateList(int orgId);
    Task<List<OrganisationCertificateSummary>> GetOrganisationCertificateSummaries(int orgId);
    Task DeleteOrganisationCertificate(int orgId, string thumbprint);
}
