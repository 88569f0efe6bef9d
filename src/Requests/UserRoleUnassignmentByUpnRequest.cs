namespace ApplicationCore.Requests;

public class UserRoleUnassignmentByUpnRequest
{
}
