namespace ApplicationCore.Entities;

public class User
{
}
