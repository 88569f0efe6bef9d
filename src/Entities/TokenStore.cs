namespace ApplicationCore.Entities;

public class TokenStore
{
}
