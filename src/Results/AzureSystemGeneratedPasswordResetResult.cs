/*
 * Pairs an identifier with a password as plain settable string properties.
 */
namespace ApplicationCore.Results
{
    public class AzureSystemGeneratedPasswordResetResult
    {
        public string Id { get; set; }
        public string Password { get; set; }
    }
}
