namespace ApplicationCore.Entities;

public class TokenAssignment
{
}
