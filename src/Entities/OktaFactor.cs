namespace ApplicationCore.Entities;

public class OktaFactor
{
}
