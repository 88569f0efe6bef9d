namespace ApplicationCore.Entities;

public class PinPolicy
{
}
