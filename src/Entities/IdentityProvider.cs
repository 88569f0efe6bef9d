namespace ApplicationCore.Entities;

public class IdentityProvider
{
}
