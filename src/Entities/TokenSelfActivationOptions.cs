namespace ApplicationCore.Entities;

public class TokenSelfActivationOptions
{
}
