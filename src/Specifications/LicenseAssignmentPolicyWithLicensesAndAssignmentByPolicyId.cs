/*
 * Fetches the license assignment policy with the given PolicyId and eagerly loads its Licenses and
 * GroupAssignments collections.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;
public class LicenseAssignmentPolicyWithLicensesAndAssignmentByPolicyId : Specification<LicenseAssignmentPolicy>
{
    public LicenseAssignmentPolicyWithLicensesAndAssignmentByPolicyId(int policyId)
    {
        Query
            .Where(x => x.PolicyId == policyId)
            .Include(x => x.Licenses)
            .Include(x => x.GroupAssignments);
    }
}
