namespace ApplicationCore.Requests;

public class TokenActivationRequest
{
}
