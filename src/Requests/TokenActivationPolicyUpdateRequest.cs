namespace ApplicationCore.Requests;

public class TokenActivationPolicyUpdateRequest
{
}
