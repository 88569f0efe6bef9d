using ApplicationCore.Entities;
using ApplicationCore.EventArguments;
using ApplicationCore.Requests;

namespace ApplicationCore.Interfaces;

/// <summary>
/// Service that handles logic for users
/// </summary>
public interface IUserService
{
    /// <summary>
    /// Raised during long jobs such as syncing or deleting users.
    /// </summary>
    event EventHandler<ProgressEventArgs> OnTaskProgress;

    /// <summary>
    /// Deletes a <see cref="User"/> from database.
    /// </summary>
    /// <param name="userDeletionRequest">Request object for user deletion.</param>
    /// <returns></returns>
    Task DeleteUser(UserDeletionRequest userDeletionRequest);

    /// <summary>
    /// Returns the id of the new user.
    /// </summary>
    Task<int> CreateUser(CreateUserRequest createUserRequest);

    /// <summary>
    /// Edits a user.
    /// </summary>
    /// <param name="userEditRequest">Request object for user edit.</param>
    /// <returns></returns>
    Task EditUser(UserEditRequest userEditRequest);

    /// <summary>
    /// Subscribes to user deletions from the identity source.
    /// </summary>
    Task CreateUserDeletionSubscription(IdentitySourceCreateUserSubscriptionRequest userSubscriptionRequest);
    /// <summary>
    /// Removes that subscription for the identity source.
    /// </summary>
    Task DeleteUserDeletionSubscription(IdentitySource identitySource);
    /// <summary>
    /// Syncs users from the identity source into the system.
    /// </summary>
    Task SyncUsers(IdentitySourceSyncUsersRequest identitySourceSyncUsersRequest);
    /// <summary>
    /// Processes Azure user deletions and can be cancelled through the token.
    /// </summary>
    Task ProcessUsersDeletion(AzureUsersDeletionProcessingRequest request, CancellationToken cancellationToken);
}
