namespace ApplicationCore.Entities;

public class OpendIdIdentityProvider
{
}
