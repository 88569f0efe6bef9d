/*
 * Whether a token PIN meets the PIN policy, with an error message.
 */
namespace ApplicationCore.Results
{
    public class TokenPinPolicyComplianceCheckResult
    {
        public bool Compliant { get; set; }

        public string ErrorMessage { get; set; }
    }
}
