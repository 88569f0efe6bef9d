namespace ApplicationCore.Entities;

public class Role
{
}
