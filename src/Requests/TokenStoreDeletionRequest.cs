namespace ApplicationCore.Requests;

public class TokenStoreDeletionRequest
{
}
