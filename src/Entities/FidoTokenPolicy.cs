namespace ApplicationCore.Entities;

public class FidoTokenPolicy
{
}
