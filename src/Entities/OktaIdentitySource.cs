namespace ApplicationCore.Entities;

public class OktaIdentitySource
{
}
