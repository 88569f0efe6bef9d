/*
 * Returns an admin user name and a password reset token for an organisation.
 */
namespace ApplicationCore.Results;
public class CreateOnPremisesOrganisationResult
{
    public string AdminUserName { get; set; }
    public string PasswordResetToken { get; set; }
}
