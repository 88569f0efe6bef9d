namespace ApplicationCore.Entities;

public class RfidTokenPolicy
{
}
