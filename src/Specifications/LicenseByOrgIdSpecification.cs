/*
 * Selects every license belonging to the given organisation, with no ordering, paging or related
 * data.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
namespace ApplicationCore.Specifications;
public class LicenseByOrgIdSpecification : Specification<License>
{
    public LicenseByOrgIdSpecification(int orgId)
    {
        Query.Where(x => x.OrgId == orgId);
    }
}
