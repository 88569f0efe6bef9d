/*
 * Success flag and error message for sending an activation code.
 */
namespace ApplicationCore.Results
{
    public class SendActivationCodeResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }
}
