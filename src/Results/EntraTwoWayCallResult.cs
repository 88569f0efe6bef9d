/*
 * A nullable outcome allows an unset state beside true and false, plus an optional error.
 */
namespace ApplicationCore.Results
{
    public class EntraTwoWayCallResult
    {
        public bool? AuthenticationResult { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
