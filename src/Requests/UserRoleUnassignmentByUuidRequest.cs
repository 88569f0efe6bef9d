namespace ApplicationCore.Requests;

public class UserRoleUnassignmentByUuidRequest
{
}
