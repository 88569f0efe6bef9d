namespace ApplicationCore.Authorization;

public class PermissionScope
{
}
