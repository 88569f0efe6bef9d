/*
 * Finds an organisation's Azure AD identity sources by certificate thumbprint. Rows with a null,
 * empty or whitespace thumbprint are skipped, and the rest are compared after uppercasing both
 * sides, so letter case is ignored.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications
{
    public class AzureIdentitySourceByOrgIdAndCertificateThumbprintSpecification : Specification<AzureAdIdentitySource>
    {
        public AzureIdentitySourceByOrgIdAndCertificateThumbprintSpecification(int orgId, string thumbprint)
        {
            Query
              .Where(i =>
                  i.OrgId == orgId
                  && !string.IsNullOrWhiteSpace(i.AccessUserCredentialCertificateThumbprint)
                  && i.AccessUserCredentialCertificateThumbprint.ToUpper() == thumbprint.ToUpper());
        }
    }
}
