namespace ApplicationCore.Requests;

public class UserRoleUnassignmentByUserIdRequest
{
}
