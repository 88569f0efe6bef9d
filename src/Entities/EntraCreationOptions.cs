namespace ApplicationCore.Entities;

public class EntraCreationOptions
{
}
