namespace ApplicationCore.Entities.Email;

public class EmailAddress
{
}
