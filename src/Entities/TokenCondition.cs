namespace ApplicationCore.Entities;

public class TokenCondition
{
}
