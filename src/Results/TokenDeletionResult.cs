/*
 * Success flag and error message for deleting a token.
 */
namespace ApplicationCore.Results
{
    public class TokenDeletionResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }
}
