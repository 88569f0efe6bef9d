namespace ApplicationCore.Entities;

public class Token
{
}
