namespace ApplicationCore.Entities;

public class ServiceProviderAttribute
{
}
