/*
 * Finds one organisation's certificate by its thumbprint.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;
public class OrganisationCertificateByOrgIdAndThumbprintSpecification : Specification<OrganisationCertificate>
   
{
    public OrganisationCertificateByOrgIdAndThumbprintSpecification(int orgId, string thumbprint)
    {
        // Both sides are upper-cased before they are compared, so a thumbprint passed as "ab12"
        // matches a stored "AB12" and letter case is ignored.
        Query.Where(i => i.OrgId == orgId && i.CertificateThumbprint.ToUpper() == thumbprint.ToUpper());
    }
}
