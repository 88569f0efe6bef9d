/*
 * Returns one page of an organisation's license assignments with their License loaded; skip 0 and
 * take 25 yield at most 25 rows.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class UserMfaLicenseAssignmentFilterPaginatedSpecification : Specification<UserMfaLicenseAssignment>
{
    public UserMfaLicenseAssignmentFilterPaginatedSpecification(int skip, int take, int orgId)
    {
        Query.Where(x => x.OrgId == orgId);
        Query.Include(x => x.License);
        Query.Skip(skip).Take(take);
    }
}
