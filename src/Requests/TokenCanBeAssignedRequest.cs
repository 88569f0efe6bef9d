namespace ApplicationCore.Requests;

public class TokenCanBeAssignedRequest
{
}
