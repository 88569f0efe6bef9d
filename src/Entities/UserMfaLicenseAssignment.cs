namespace ApplicationCore.Entities;

/// <summary>
/// An MFA user licence taken by a user, who is identified by identity source and UUID.
/// </summary>
public class UserMfaLicenseAssignment
{
    public int UserMfaLicenseAssignmentId { get; set; }
    public int OrgId { get; set; }
    public int IdentitySourceId { get; set; }
    public string UserUuid { get; set; }
    public int LicenseId { get; set; }
    public License License { get; set; }
}
