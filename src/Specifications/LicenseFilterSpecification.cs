/*
 * Applies the same organisation filter as LicenseFilterPaginatedSpecification, but without
 * ordering or paging, so it returns all of that organisation's licenses.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications;
public class LicenseFilterSpecification: Specification<License>
   
{
    public LicenseFilterSpecification(int orgId)
    {
        Query
            .Where(x => x.OrgId == orgId);

    }
}
