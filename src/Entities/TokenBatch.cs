namespace ApplicationCore.Entities;

public class TokenBatch
{
}
