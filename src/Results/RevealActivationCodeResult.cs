/*
 * Success flag plus a nullable message for revealing an activation code.
 */
namespace ApplicationCore.Results
{
    public class RevealActivationCodeResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
    }
}
