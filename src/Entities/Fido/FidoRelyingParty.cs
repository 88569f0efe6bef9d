/*
 * The id and name of a WebAuthn relying party, used by the Entra creation options.
 */
namespace ApplicationCore.Entities.Fido;

public class FidoRelyingParty
{
    public string Id { get; set; }
    public string Name { get; set; }
}
