/*
 * Reports whether an SMS was sent, with an optional error and a session ID.
 */
namespace ApplicationCore.Results;
public class EntraSendOneWaySmsResult
{
    public bool SmsSent { get; set; }
    public string? ErrorMessage { get; set; }
    public string SessionId { get; set; }
}
