namespace ApplicationCore.Requests;

public class TokenNoteDeletionRequest
{
}
