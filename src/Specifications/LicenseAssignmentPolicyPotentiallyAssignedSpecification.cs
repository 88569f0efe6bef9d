/*
 * Selects an organisation's license assignment policies whose AllUsers flag is false, eagerly
 * loading their GroupAssignments and Licenses.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;
public class LicenseAssignmentPolicyPotentiallyAssignedSpecification : Specification<LicenseAssignmentPolicy>
{
    public LicenseAssignmentPolicyPotentiallyAssignedSpecification(int orgId)
    {
        // The !AllUsers test is the exact opposite of
        // LicenseAssignmentPolicyAllUsersByOrgIdSpecification's, so together the two split an
        // organisation's policies on that flag.
        Query
            .Where(x => x.OrgId == orgId && !x.AllUsers)
            .Include(x => x.GroupAssignments)
            .Include(x => x.Licenses);
    }
}
