namespace ApplicationCore.Entities;

public class Domain
{
}
