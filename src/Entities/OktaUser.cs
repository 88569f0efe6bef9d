namespace ApplicationCore.Entities;

public class OktaUser
{
}
