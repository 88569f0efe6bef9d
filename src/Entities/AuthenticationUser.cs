namespace ApplicationCore.Entities;

public class AuthenticationUser
{
}
