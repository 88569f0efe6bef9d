namespace ApplicationCore.Entities;

public class Organisation
{
}
