/*
 * Strings of an incoming start request: client id, id token hint, redirect URI, nonce, state,
 * claims JSON and the full request URL.
 */
namespace ApplicationCore.Requests;

public class EamStartRequest
{
    public string ClientId { get; set; }
    public string IdTokenHintString { get; set; }
    public string RedirectUri { get; set; }
    public string Nonce { get; set; }
    public string State { get; set; }
    public string ClaimsJson { get; set; }
    public string RequestUrl { get; set; }
}
