namespace ApplicationCore.Entities;

public class TokenSelfAuthorisationOptions
{
}
