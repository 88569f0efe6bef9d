/*
 * Ties one certificate thumbprint to an organisation through OrgId.
 */
namespace ApplicationCore.Entities;

public class OrganisationCertificate
{
    public int OrganisationCertificateId { get; set; }
    public int OrgId { get; set; }
    public string CertificateThumbprint { get; set; }
}
