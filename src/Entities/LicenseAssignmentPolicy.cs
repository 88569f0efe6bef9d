namespace ApplicationCore.Entities;

public class LicenseAssignmentPolicy
{
}
