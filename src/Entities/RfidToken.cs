namespace ApplicationCore.Entities;

public class RfidToken
{
}
