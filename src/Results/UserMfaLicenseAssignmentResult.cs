/*
 * Error flag plus a result message for assigning an MFA license to a user.
 */
namespace ApplicationCore.Results
{
    public class UserMfaLicenseAssignmentResult
    {
        public bool Error { get; set; }
        public string ResultMessage { get; set; }
    }
}
