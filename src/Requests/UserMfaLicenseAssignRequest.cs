namespace ApplicationCore.Requests;

public class UserMfaLicenseAssignRequest
{
}
