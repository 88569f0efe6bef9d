/*
 * Returns one page of an organisation's licenses.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications;
public class LicenseFilterPaginatedSpecification : Specification<License>
   
{
    public LicenseFilterPaginatedSpecification(int skip, int take, int orgId)
    {
        // Ordering is applied before Skip and Take, so skip 10 with take 10 yields the 11th to
        // 20th licenses in LicenseType order.
        Query
              .Where(x => x.OrgId == orgId)
              .OrderBy(x => x.LicenseType)
                .Skip(skip)
                .Take(take);
    }
}
