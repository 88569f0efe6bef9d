/*
 * Selects an organisation's license assignment policies flagged for both all users and all
 * licenses; no related data is loaded.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

internal class LicenseAssignmentPolicyAnyUserAnyLicenseByOrgId : Specification<LicenseAssignmentPolicy>
{
    public LicenseAssignmentPolicyAnyUserAnyLicenseByOrgId(int orgId)
    {
        Query
            .Where(x => x.OrgId == orgId && x.AllUsers && x.AllLicenses);
    }
}
