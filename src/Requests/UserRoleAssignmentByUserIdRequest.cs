namespace ApplicationCore.Requests;

public class UserRoleAssignmentByUserIdRequest
{
}
