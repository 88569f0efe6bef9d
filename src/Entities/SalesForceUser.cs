namespace ApplicationCore.Entities;

public class SalesForceUser
{
}
