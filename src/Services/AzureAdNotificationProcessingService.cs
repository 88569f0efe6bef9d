/*
 * Turns batches of directory change notifications into queued work and keeps their subscriptions
 * alive. Each notification is matched by tenant id to a stored identity source. Its client state
 * is then checked against a salted hash kept with the matching stored subscription before anything
 * is done with it. User deletions and group membership changes are gathered into one request per
 * tenant and handed to the request processing service, while lifecycle events renew the remote
 * subscription instead. When a tenant has a source but no matching stored subscription, the remote
 * subscription is deleted on a best-effort basis and any failure is ignored.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Specifications;
using System.Security.Cryptography;

namespace ApplicationCore.Services;

public class AzureAdNotificationProcessingService : IAzureAdNotificationProcessingService
{
    /// <summary>
    /// The identity source repository is used by every method. The group subscription repository is
    /// used only by the two group methods.
    /// </summary>
    private readonly IAsyncRepository<AzureAdIdentitySource> _asyncAzureAdIdentitySourceRepository;
    private readonly IAsyncRepository<GroupMembershipUpdateSubscription> _asyncGroupMembershipUpdateSubscriptionRepository;
    private readonly IRequestProcessingManagementService _requestProcessingManagementService;
    private readonly IAzureADService _azureADService;

    public AzureAdNotificationProcessingService(IAsyncRepository<AzureAdIdentitySource> asyncAzureAdIdentitySourceRepository,
        IAsyncRepository<GroupMembershipUpdateSubscription> asyncGroupMembershipUpdateSubscriptionRepository,
        IRequestProcessingManagementService requestProcessingManagementService,
        IAzureADService azureADService)
    {
        _asyncAzureAdIdentitySourceRepository = asyncAzureAdIdentitySourceRepository;
        _asyncGroupMembershipUpdateSubscriptionRepository = asyncGroupMembershipUpdateSubscriptionRepository;
        _requestProcessingManagementService = requestProcessingManagementService;
        _azureADService = azureADService;
    }

    /// <summary>
    /// Gathers valid deletion notifications into one request per tenant, listing the deleted user
    /// ids. No request is queued until the whole batch has been read. Example: tenant A sends two
    /// valid notifications and tenant B sends one. That gives two requests, and A's request carries
    /// two ids.
    /// </summary>
    public async Task ProcessUserDeletionNotifications(List<AzureAdChangeNotification<AzureAdResourceDataUser>> azureAdChangeNotifications)
    {
        // This dictionary uses the default case-sensitive comparer. Its keys always come from the
        // cached source's stored TenantId, so notifications whose tenant ids differ only in case
        // still end up in the same request.
        var azureUsersDeletionProcessingRequestByTenantId = new Dictionary<string, AzureUsersDeletionProcessingRequest>();
        var identitySourceByTenantId = new Dictionary<string, AzureAdIdentitySource>(StringComparer.OrdinalIgnoreCase);

        foreach (var azureAdChangeNotification in azureAdChangeNotifications)
        {
            if (!identitySourceByTenantId.TryGetValue(azureAdChangeNotification.TenantId, out var azureAdIdentitySource))
            {
                // A tenant is looked up at most once per batch, and only a source with a user
                // subscription is cached. A tenant with no source or no user subscription is
                // looked up again for each of its notifications.
                azureAdIdentitySource = await _asyncAzureAdIdentitySourceRepository.FirstOrDefaultAsync(new AzureIdentitySourceWithUserSubscriptionByTenantIdSpecification(azureAdChangeNotification.TenantId));

                if (azureAdIdentitySource == null)
                {
                    // A tenant with no stored source is skipped. Nothing is deleted, because there
                    // is no source to make the delete call through.
                    continue;
                }
                else if (azureAdIdentitySource.UserSubscription == null)
                {
                    // The source exists but has no user subscription, so the subscription that
                    // sent this notification is deleted. Any exception is swallowed so the rest of
                    // the batch is still processed.
                    try
                    {
                        await _azureADService.DeleteSubscription(azureAdIdentitySource, azureAdChangeNotification.SubscriptionId);
                    }
                    catch
                    {
                    }

                    continue;
                }

                identitySourceByTenantId.Add(azureAdIdentitySource.TenantId, azureAdIdentitySource);
            }

            // Every notification's client state is checked against the stored hash, whether or
            // not its source was cached; one that does not match is dropped without queuing
            // anything.
            if (!VerifyClientSecret(azureAdIdentitySource.UserSubscription!.SubscriptionSecretSalt,
                    azureAdIdentitySource.UserSubscription!.SubscriptionSecretHash, azureAdChangeNotification.ClientState))
            {
                continue;
            }

            if (!azureUsersDeletionProcessingRequestByTenantId.ContainsKey(azureAdIdentitySource.TenantId))
            {
                // The first verified notification for a tenant creates that tenant's request from
                // the source's identity source id and org id.
                azureUsersDeletionProcessingRequestByTenantId.Add(azureAdIdentitySource.TenantId, new AzureUsersDeletionProcessingRequest(azureAdIdentitySource.IdentitySourceId, azureAdIdentitySource.OrgId));
            }

            // Ids are appended as given, so a user reported twice appears twice in the list.
            azureUsersDeletionProcessingRequestByTenantId[azureAdIdentitySource.TenantId].UserUuids.Add(azureAdChangeNotification.ResourceData.Id);
        }

        // Requests are queued one after another. If AddTask throws, the tenants after it are not
        // queued.
        foreach (var azureUsersDeletionProcessingRequest in azureUsersDeletionProcessingRequestByTenantId)
        {
            await _requestProcessingManagementService.AddTask(azureUsersDeletionProcessingRequest.Value);
        }
    }

    /// <summary>
    /// Groups notifications by tenant id exactly as received, then runs one source lookup per
    /// tenant and one subscription lookup per notification.
    /// </summary>
    public async Task ProcessGroupMembershipChangeNotifications(List<AzureAdChangeNotification<AzureAdResourceDataGroup>> azureAdChangeNotifications)
    {
        foreach (var tenantNotificationsSet in azureAdChangeNotifications.GroupBy(x => x.TenantId).Select(x => (TenantId: x.Key, Notifications: x.ToList())))
        {
            var tenantGroupMemberChanges = new List<IdentitySourceGroupMemberChange>();

            var azureAdIdentitySource = await _asyncAzureAdIdentitySourceRepository.FirstOrDefaultAsync(new AzureIdentitySourceByTenantIdSpecification(tenantNotificationsSet.TenantId));

            // All notifications for a tenant with no stored source are dropped, and no remote
            // deletion is attempted for them.
            if (azureAdIdentitySource != null)
            {
                foreach (var notification in tenantNotificationsSet.Notifications)
                {
                    var groupMembershipUpdateSubscription = await _asyncGroupMembershipUpdateSubscriptionRepository.FirstOrDefaultAsync(
                        new GroupMembershipUpdateSubscriptionByIdentitySourceIdAndIdentitySourceSubscriptionIdentifierSpecification(azureAdIdentitySource.IdentitySourceId, notification.SubscriptionId));

                    // No stored subscription matches this remote subscription id, so the remote
                    // subscription is deleted on a best-effort basis and the notification is
                    // skipped.
                    if (groupMembershipUpdateSubscription == null)
                    {
                        try
                        {
                            await _azureADService.DeleteSubscription(azureAdIdentitySource, notification.SubscriptionId);
                        }
                        catch
                        {
                        }

                        continue;
                    }
                    else if (!VerifyClientSecret(groupMembershipUpdateSubscription.IdentitySourceSubscriptionSecretSalt,
                                groupMembershipUpdateSubscription.IdentitySourceSubscriptionSecretHash, notification.ClientState))
                    {
                        continue;
                    }

                    // Each delta member becomes a change for the group of the stored subscription
                    // that matched this notification.
                    foreach (var deltaGroupMember in notification.ResourceData.MembersAtDelta)
                    {
                        // Only a Removed value of exactly "deleted" counts as a removal. A null or
                        // any other value counts as an addition, so a member with Removed null is
                        // recorded as Added.
                        tenantGroupMemberChanges.Add(new IdentitySourceGroupMemberChange
                        {
                            ChangeType = deltaGroupMember.Removed != null && deltaGroupMember.Removed == "deleted" 
                                                                ? IdentitySourceGroupMembershipChangeType.Removed
                                                                : IdentitySourceGroupMembershipChangeType.Added,
                            GroupId = groupMembershipUpdateSubscription.GroupId,
                            UserIdentifier = deltaGroupMember.Id
                        });
                    }
                }

                // A request is queued for every tenant that has a source, even when every
                // notification failed verification and the change list is empty.
                await _requestProcessingManagementService.AddTask(
                    new AzureGroupMembershipChangeProcessingRequest
                    {
                        AzureAdIdentitySource = azureAdIdentitySource,
                        MemberChanges = tenantGroupMemberChanges
                    });
            }
        }
    }

    /// <summary>
    /// Handles each event on its own, with a fresh source lookup per event and no batching. An
    /// exception from RenewSubscription ends the loop and leaves the remaining events unprocessed.
    /// </summary>
    public async Task ProcessUserSubscriptionLifecycleEventNotifications(List<AzureAdSubscriptionLifecycleEventNotification> subscriptionLifecycleEventNotifications)
    {
        foreach (var subscriptionLifecycleEventNotification in subscriptionLifecycleEventNotifications)
        {
            var azureAdIdentitySource = await _asyncAzureAdIdentitySourceRepository.FirstOrDefaultAsync(new AzureIdentitySourceWithUserSubscriptionByTenantIdSpecification(subscriptionLifecycleEventNotification.TenantId));

            if (azureAdIdentitySource != null)
            {
                if (azureAdIdentitySource.UserSubscription == null)
                {
                    try
                    {
                        await _azureADService.DeleteSubscription(azureAdIdentitySource, subscriptionLifecycleEventNotification.SubscriptionId);
                    }
                    catch
                    {
                    }

                    continue;
                }
                else if (VerifyClientSecret(azureAdIdentitySource.UserSubscription!.SubscriptionSecretSalt, azureAdIdentitySource.UserSubscription!.SubscriptionSecretHash, subscriptionLifecycleEventNotification.ClientState))
                {
                    // Reached only when the client state matches the stored hash. An event that
                    // does not match is ignored, with no renewal and no deletion.
                    await _azureADService.RenewSubscription(azureAdIdentitySource, subscriptionLifecycleEventNotification.SubscriptionId);
                }
            }
        }
    }

    /// <summary>
    /// Finds the source by tenant, then the stored group subscription by the source's id and the
    /// event's subscription id. The remote subscription is renewed only when both are found and the
    /// client state matches.
    /// </summary>
    public async Task ProcessGroupSubscriptionLifecycleEventNotifications(List<AzureAdSubscriptionLifecycleEventNotification> subscriptionLifecycleEventNotifications)
    {
        foreach (var subscriptionLifecycleEventNotification in subscriptionLifecycleEventNotifications)
        {
            var azureAdIdentitySource = await _asyncAzureAdIdentitySourceRepository.FirstOrDefaultAsync(new AzureIdentitySourceWithUserSubscriptionByTenantIdSpecification(subscriptionLifecycleEventNotification.TenantId));

            if (azureAdIdentitySource != null)
            {
                var groupMembershipUpdateSubscription = await _asyncGroupMembershipUpdateSubscriptionRepository.FirstOrDefaultAsync(new GroupMembershipUpdateSubscriptionByIdentitySourceIdAndIdentitySourceSubscriptionIdentifierSpecification(azureAdIdentitySource.IdentitySourceId, subscriptionLifecycleEventNotification.SubscriptionId));

                if (groupMembershipUpdateSubscription == null)
                {
                    try
                    {
                        // As in the other handlers, a failed delete is swallowed so the remaining
                        // events still run.
                        await _azureADService.DeleteSubscription(azureAdIdentitySource, subscriptionLifecycleEventNotification.SubscriptionId);
                    }
                    catch
                    {
                    }

                    continue;
                }
                else if (VerifyClientSecret(groupMembershipUpdateSubscription.IdentitySourceSubscriptionSecretSalt, groupMembershipUpdateSubscription.IdentitySourceSubscriptionSecretHash, subscriptionLifecycleEventNotification.ClientState))
                {
                    // An event whose client state does not match falls through and is neither
                    // renewed nor deleted.
                    await _azureADService.RenewSubscription(azureAdIdentitySource, subscriptionLifecycleEventNotification.SubscriptionId);
                }
            }
        }
    }

    /// <summary>
    /// Checks a client state by re-deriving its hash with the stored salt and comparing the result
    /// with the stored hash.
    /// </summary>
    private static bool VerifyClientSecret(byte[] salt, byte[] hash, string clientSecret)
    {
        // PBKDF2 with SHA-512 and 50 iterations produces 32 bytes. Any difference in a byte or in
        // length makes SequenceEqual return false. A null client state makes the
        // Rfc2898DeriveBytes constructor throw, so no result is returned.
        return new Rfc2898DeriveBytes(clientSecret, salt, 50, HashAlgorithmName.SHA512).GetBytes(32).SequenceEqual(hash);
    }
}
