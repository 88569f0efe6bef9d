namespace ApplicationCore.Entities.Fido;

public class FidoRelyingParty
{
}
