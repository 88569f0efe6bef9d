/*
 * Reports whether a voice OTP was sent, with an optional error and a session ID.
 */
namespace ApplicationCore.Results;
public class EntraSendOtpViaVoiceResult
{
    public bool OtpSent { get; set; }
    public string? ErrorMessage { get; set; }
    public string SessionId { get; set; }
}
