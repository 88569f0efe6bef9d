namespace ApplicationCore.Entities;

public class ServiceProviderAgent
{
}
