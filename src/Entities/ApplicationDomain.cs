namespace ApplicationCore.Entities;

public class ApplicationDomain
{
}
