/*
 * Selects all license assignments belonging to the organisation, with no includes or paging.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class UserMfaLicenseAssignmentFilterSpecification : Specification<UserMfaLicenseAssignment>
{
    public UserMfaLicenseAssignmentFilterSpecification(int orgId)
    {
        Query.Where(x => x.OrgId == orgId);
    }
}
