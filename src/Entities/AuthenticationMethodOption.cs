namespace ApplicationCore.Entities;

public class AuthenticationMethodOption
{
}
