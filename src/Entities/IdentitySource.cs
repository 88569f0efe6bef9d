namespace ApplicationCore.Entities;

public class IdentitySource
{
}
