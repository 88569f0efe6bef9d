using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

/// <summary>
/// Says which users (all, or members of the assigned groups) may take an MFA user licence from
/// which licences (all of the organisation's, or the listed ones).
/// </summary>
public class LicenseAssignmentPolicy : Policy
{
    public LicenseAssignmentPolicy(int orgId, string name, string description, PolicyStatus status) : base(
        PolicyType.LicenseAssignment, orgId, name, description, status)
    {
    }

    private LicenseAssignmentPolicy()
    {
    }

    public bool AllUsers { get; set; }

    public bool AllLicenses { get; set; }

    public List<License> Licenses { get; set; }

    public List<LicenseAssignmentPolicyGroupAssignment> GroupAssignments { get; set; }
}
