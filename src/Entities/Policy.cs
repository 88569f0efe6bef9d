namespace ApplicationCore.Entities;

public class Policy
{
}
