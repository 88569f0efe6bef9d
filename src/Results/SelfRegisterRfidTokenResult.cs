/*
 * Outcome of registering an RFID token, with a success flag, an error message, whether activation
 * is required, and the activation options result.
 */
namespace ApplicationCore.Results
{
    public class SelfRegisterRfidTokenResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public bool ActivationRequired { get; set; }
        public TokenSelfRegistrationActivationOptionsResult ActivationOptionsResult { get; set; }
    }
}
