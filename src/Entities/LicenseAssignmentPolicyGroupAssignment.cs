namespace ApplicationCore.Entities;

public class LicenseAssignmentPolicyGroupAssignment
{
}
