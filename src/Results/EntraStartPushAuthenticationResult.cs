/*
 * Reports whether a push request was sent, with an optional error, a nullable entropy value and a
 * session ID.
 */
namespace ApplicationCore.Results
{
    public class EntraStartPushAuthenticationResult
    {
        public bool PushRequestSent { get; set; }
        public string? ErrorMessage { get; set; }
        public string? Entropy { get; set; }
        public string SessionId { get; set; }
    }
}
