namespace ApplicationCore.Entities;

public class UserMfaLicenseAssignment
{
}
