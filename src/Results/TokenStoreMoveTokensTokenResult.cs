/*
 * Serial number and error message for one token in a store move.
 */
namespace ApplicationCore.Results
{
    public class TokenStoreMoveTokensTokenResult
    {
        public string SerialNumber { get; set; }
        public string ErrorMessage { get; set; }
    }
}
