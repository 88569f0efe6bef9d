namespace ApplicationCore.Entities;

public class SafeIdAppToken
{
}
