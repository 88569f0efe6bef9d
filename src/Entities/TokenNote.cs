namespace ApplicationCore.Entities;

public class TokenNote
{
}
