namespace ApplicationCore.Requests;

public class UserRoleAssignmentByUuidRequest
{
}
