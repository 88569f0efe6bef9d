namespace ApplicationCore.Requests;

public class TokenActivationPolicyCreateRequest
{
}
