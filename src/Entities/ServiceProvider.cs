namespace ApplicationCore.Entities;

public class ServiceProvider
{
}
