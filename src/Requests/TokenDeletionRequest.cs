namespace ApplicationCore.Requests;

public class TokenDeletionRequest
{
}
