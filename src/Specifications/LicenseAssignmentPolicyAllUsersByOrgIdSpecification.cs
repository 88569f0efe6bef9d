/*
 * Selects an organisation's license assignment policies flagged to apply to all users, eagerly
 * loading each policy's Licenses collection.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;
internal class LicenseAssignmentPolicyAllUsersByOrgIdSpecification : Specification<LicenseAssignmentPolicy>
{
    public LicenseAssignmentPolicyAllUsersByOrgIdSpecification(int orgId)
    {
        Query
            .Where(x => x.OrgId == orgId && x.AllUsers)
            .Include(x => x.Licenses);
    }
}
