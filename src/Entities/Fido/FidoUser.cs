/*
 * A WebAuthn user whose id is raw bytes, unlike the base64url string id in Entra's options.
 */
namespace ApplicationCore.Entities.Fido;

public class FidoUser
{
    public byte[] Id { get; set; }
    public string Name { get; set; }
    public string DisplayName { get; set; }
}
