namespace ApplicationCore.Entities;

public class TokenActivationPolicy
{
}
