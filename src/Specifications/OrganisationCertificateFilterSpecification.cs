/*
 * Applies the same organisation filter as the paginated certificate specification but without
 * paging, so it returns every matching certificate.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications;
public class OrganisationCertificateFilterSpecification: Specification<OrganisationCertificate>
   
{
    public OrganisationCertificateFilterSpecification(int orgId)
    {
        Query.Where(x=>x.OrgId == orgId);

    }
}
