namespace ApplicationCore.Entities;

public class TokenProfile
{
}
