/*
 * Declares reading a named secret from an AzureKeyVault on behalf of a user, and caching that
 * user's key vault access and refresh tokens using an id token.
 */
using ApplicationCore.Entities;
using System.Threading.Tasks;

namespace ApplicationCore.Interfaces;

public interface IAzureKeyVaultService
{
    Task<string> GetSecretFromKeyVault(AzureKeyVault azureKeyVault, string userId, string secretName);

    Task PutKeyVaultAccessAndRefreshTokenInCacheUsingIdToken(string userId, string idToken, AzureKeyVault azureKeyVault);
}
