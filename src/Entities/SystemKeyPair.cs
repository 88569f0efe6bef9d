namespace ApplicationCore.Entities;

public class SystemKeyPair
{
}
