namespace ApplicationCore.Entities;

public class TokenAuthorisationCode
{
}
