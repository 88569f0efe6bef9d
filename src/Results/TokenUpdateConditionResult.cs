/*
 * Outcome of a token condition update: a success flag, an error message and a separate warning
 * message.
 */
namespace ApplicationCore.Results
{
    public class TokenUpdateConditionResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }

        public string WarningMessage { get; set; }
    }
}
