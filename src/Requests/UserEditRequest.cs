namespace ApplicationCore.Requests;

public class UserEditRequest
{
}
