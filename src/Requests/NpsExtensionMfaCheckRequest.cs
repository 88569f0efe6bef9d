/*
 * Input that carries only a username for an MFA check.
 */
namespace ApplicationCore.Requests;

public class NpsExtensionMfaCheckRequest
{
    public string Username { get; set; }
}
