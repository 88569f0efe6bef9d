namespace ApplicationCore.Requests;

public class TokenStoreMoveTokensRequest
{
}
