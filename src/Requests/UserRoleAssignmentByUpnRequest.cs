namespace ApplicationCore.Requests;

public class UserRoleAssignmentByUpnRequest
{
}
