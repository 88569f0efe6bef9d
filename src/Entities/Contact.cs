namespace ApplicationCore.Entities;

public class Contact
{
}
