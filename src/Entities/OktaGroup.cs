namespace ApplicationCore.Entities;

public class OktaGroup
{
}
