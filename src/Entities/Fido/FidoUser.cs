namespace ApplicationCore.Entities.Fido;

public class FidoUser
{
}
