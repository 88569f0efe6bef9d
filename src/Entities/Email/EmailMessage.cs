namespace ApplicationCore.Entities.Email;

public class EmailMessage
{
}
