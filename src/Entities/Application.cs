namespace ApplicationCore.Entities;

public class Application
{
}
