namespace ApplicationCore.Entities;

public class SalesForceIdentitySource
{
}
