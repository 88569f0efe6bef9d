namespace ApplicationCore.Entities;

public class UserToken
{
}
