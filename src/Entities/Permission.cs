namespace ApplicationCore.Entities;

public class Permission
{
}
