/*
 * UserToken repository that adds a lookup by user id and token id.
 */
using ApplicationCore.Entities;

namespace ApplicationCore.Interfaces;

public interface IUserTokenRepository : IAsyncRepository<UserToken>
{
    Task<UserToken> GetUserTokenWithUserAndUserIdentities(int userId, int tokenId);
}
