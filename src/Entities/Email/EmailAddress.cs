/*
 * An address with a display name, as listed in EmailMessage recipients.
 */
namespace ApplicationCore.Entities.Email;

public class EmailAddress
{
    public string Address { get; set; }
    public string Name { get; set; }
}
