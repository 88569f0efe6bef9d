/*
 * Deletes users by identity source identifier and lists their UUIDs for each source.
 */
namespace ApplicationCore.Interfaces;

public interface IUserRepository
{
    Task DeleteUserByIdentitySourceIdenfier(int identitySourceId, string identitySourceIdentifier);
    Task<List<string>> GetAllUsersUuidByIdentitySourceId(int identitySourceId);
}
