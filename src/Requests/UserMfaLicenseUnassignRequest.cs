namespace ApplicationCore.Requests;

public class UserMfaLicenseUnassignRequest
{
}
