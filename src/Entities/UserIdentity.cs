namespace ApplicationCore.Entities;

public class UserIdentity
{
}
