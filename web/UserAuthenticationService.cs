/*
 * Manages password logins stored through the database context, separate from the User records they
 * point to. CreateLoginAndGetToken and GeneratePasswordResetToken each issue a random reset token
 * with a one-day expiry and return it. ResetPassword then consumes that token to store a password
 * hash, and ValidateUserPassword checks passwords against that hash. SetResetToken's save also
 * persists any login just added, so issuing a token is what first writes a new login.
 */
using System.Security.Cryptography;
using ApplicationCore.Entities;
using ApplicationCore.Interfaces;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace Web;

/// <summary>
/// A sign-in name of a user, its password hash and its pending password reset token.
/// </summary>
public class UserLogin
{
    public int UserLoginId { get; set; }
    public int UserId { get; set; }
    public string UserName { get; set; }
    public string PasswordHash { get; set; }
    public string PasswordResetToken { get; set; }
    public DateTime? PasswordResetTokenExpiry { get; set; }
}

/// <summary>
/// The program's own logins, kept in its database; passwords are hashed with PasswordHasher.
/// A new login has no password until its reset token is used.
/// </summary>
public class UserAuthenticationService : IUserAuthenticationService
{
    /// <summary>
    /// A token issued at 10:00 UTC stays usable until 10:00 UTC the next day.
    /// </summary>
    private static readonly TimeSpan ResetTokenLifetime = TimeSpan.FromDays(1);
    private readonly SecurityDbContext _dbContext;
    private readonly PasswordHasher<UserLogin> _passwordHasher = new();

    public UserAuthenticationService(SecurityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<string> CreateLoginAndGetToken(int userId, string userNameWithOutDomain)
    {
        var user = await _dbContext.Set<User>().FindAsync(userId);
        // The sign-in name is the given name plus "@", the organisation's SafeIdSubdomain and a
        // fixed domain suffix.
        var userName = $"{userNameWithOutDomain}@{await GetOrganisationSafeIdSubdomain(user.OrgId)}.idservice.example";
        var login = new UserLogin { UserId = userId, UserName = userName };
        _dbContext.Add(login);
        // No SaveChangesAsync is needed here, because SetResetToken's save inserts the added
        // login.
        return await SetResetToken(login);
    }

    public async Task<string> GeneratePasswordResetToken(string userName)
    {
        var login = await _dbContext.Set<UserLogin>().FirstOrDefaultAsync(x => x.UserName == userName);
        // With no login yet, one is created for the User of the same name; FirstAsync throws if no
        // such User exists.
        if (login == null)
        {
            var user = await _dbContext.Set<User>().FirstAsync(x => x.UserName == userName);
            login = new UserLogin { UserId = user.UserId, UserName = userName };
            _dbContext.Add(login);
        }
        return await SetResetToken(login);
    }

    public async Task<User> ResetPassword(string token, string newPassword)
    {
        var login = await _dbContext.Set<UserLogin>().FirstOrDefaultAsync(x => x.PasswordResetToken == token);
        // An unknown or expired token raises ArgumentException; the expiry is compared in UTC, as
        // SetResetToken stores it.
        if (login == null || login.PasswordResetTokenExpiry < DateTime.UtcNow)
        {
            throw new ArgumentException("The password reset token is not valid");
        }
        login.PasswordHash = _passwordHasher.HashPassword(login, newPassword);
        // Clearing the token and its expiry makes each token usable only once.
        login.PasswordResetToken = null;
        login.PasswordResetTokenExpiry = null;
        await _dbContext.SaveChangesAsync();
        return await _dbContext.Set<User>().FindAsync(login.UserId);
    }

    public async Task<bool> ValidateUserPassword(string userName, string password)
    {
        var login = await _dbContext.Set<UserLogin>().FirstOrDefaultAsync(x => x.UserName == userName);
        // This returns false for a missing login or one whose token was never redeemed;
        // SuccessRehashNeeded still counts as a match, since only Failed is rejected.
        return login?.PasswordHash != null &&
               _passwordHasher.VerifyHashedPassword(login, login.PasswordHash, password) != PasswordVerificationResult.Failed;
    }

    public async Task<string> GetOrganisationSafeIdSubdomain(int orgId)
    {
        return (await _dbContext.Set<Organisation>().FindAsync(orgId)).SafeIdSubdomain;
    }

    public Task ChangePassword(User user, string oldPassword, string newPassword) => throw new NotImplementedException();

    public Task<bool> HasPasswordResetTokenExpired(string token) => throw new NotImplementedException();

    public Task<bool> DoesUsernameExist(int orgId, string userName) => throw new NotImplementedException();

    private async Task<string> SetResetToken(UserLogin login)
    {
        // 32 random bytes become a 64-character uppercase hex string.
        login.PasswordResetToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        login.PasswordResetTokenExpiry = DateTime.UtcNow.Add(ResetTokenLifetime);
        await _dbContext.SaveChangesAsync();
        return login.PasswordResetToken;
    }
}
