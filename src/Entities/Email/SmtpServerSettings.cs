/*
 * Declares no members, so it carries no server values.
 */
namespace ApplicationCore.Entities.Email;

public class SmtpServerSettings
{
}
