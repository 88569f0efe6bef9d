namespace ApplicationCore.Entities;

public class SalesForceToken
{
}
