/*
 * Handles user credentials: changing and validating passwords, issuing and checking password reset
 * tokens, creating a login that returns a token string, checking whether a username exists in an
 * organisation, and reading an organisation's subdomain.
 */
using ApplicationCore.Entities;

namespace ApplicationCore.Interfaces;

public interface IUserAuthenticationService
{
    Task ChangePassword(User user, string oldPassword, string newPassword);
    Task<string> CreateLoginAndGetToken(int userId, string userNameWithOutDomain);
    Task<User> ResetPassword(string token, string newPassword);
    Task<bool> HasPasswordResetTokenExpired(string token);
    Task<string> GeneratePasswordResetToken(string userName);
    Task<bool> ValidateUserPassword(string userName, string password);
    Task<bool> DoesUsernameExist(int orgId, string userName);
    Task<string> GetOrganisationSafeIdSubdomain(int orgId);
}
