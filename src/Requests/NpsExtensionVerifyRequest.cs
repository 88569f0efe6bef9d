/*
 * Verification input: a username, protocol, credential and session id. Session_id keeps its
 * underscored name.
 */
using ApplicationCore.Entities;

namespace ApplicationCore.Requests;

public class NpsExtensionVerifyRequest
{
    public string Username { get; set; }
    public string Protocol { get; set; }
    public NpsExtensionCredential Credential { get; set; }
    public string Session_id { get; set; }
}
