namespace ApplicationCore.Entities;

public class License
{
}
