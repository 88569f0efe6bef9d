/*
 * Returns one page of an organisation's certificates.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications;
public class OrganisationCertificateFilterPaginatedSpecification: Specification<OrganisationCertificate>
   
{
    public OrganisationCertificateFilterPaginatedSpecification(int skip, int take, int orgId)
    {
        // No OrderBy is set, so Skip and Take act on whatever order the query yields; skip 20 with
        // take 10 returns rows 21 to 30.
        Query
            .Where(i => i.OrgId == orgId)
            .Skip(skip)
            .Take (take);

    }
}
