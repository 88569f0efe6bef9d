namespace ApplicationCore.Entities;

public class TokenProduct
{
}
