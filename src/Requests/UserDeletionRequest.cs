namespace ApplicationCore.Requests;

public class UserDeletionRequest
{
}
