namespace ApplicationCore.Entities;

public class AuthenticatorOption
{
}
