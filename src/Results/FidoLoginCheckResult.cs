/*
 * Reports whether a successful FIDO sign-in was found for a user and token display name, with the
 * latest sign-in record date.
 */
namespace ApplicationCore.Results
{
    public class FidoLoginCheckResult
    {
        public string? UserId { get; set; }
        public string? FidoTokenDisplayName { get; set; }
        public bool SuccessfulLoginFound { get; set; }
        public DateTime? LatestSignInRecordCreatedDate { get; set; }
    }
}
