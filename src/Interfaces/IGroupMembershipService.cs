/*
 * Creates group membership update subscriptions from a request and deletes them by group id. It
 * also processes Azure group membership changes under a CancellationToken and syncs subscription
 * members. Progress is exposed through the OnTaskProgress event.
 */
using ApplicationCore.Entities;
using ApplicationCore.EventArguments;
using ApplicationCore.Requests;

namespace ApplicationCore.Interfaces;

public interface IGroupMembershipService
{
    event EventHandler<ProgressEventArgs> OnTaskProgress;

    Task CreateGroupMembershipUpdateSubscription(
        IdentitySourceCreateGroupMemberSyncRequest identitySourceCreateGroupMemberSyncRequest);

    Task DeleteGroupMembershipUpdateSubscription(int groupId);

    Task ProcessAzureGroupMembershipChanges(AzureGroupMembershipChangeProcessingRequest changeProcessingRequest,
        CancellationToken cancellationToken);

    Task SyncGroupSubscriptionMembers(IdentitySourceGroupMemberSyncRequest identitySourceGroupMemberSyncRequest);
}
