namespace ApplicationCore.Entities;

public class UserPasswordPolicy
{
}
