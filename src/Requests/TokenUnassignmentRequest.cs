namespace ApplicationCore.Requests;

public class TokenUnassignmentRequest
{
}
