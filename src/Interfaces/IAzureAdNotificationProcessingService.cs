/*
 * Declares handlers for batches of Azure AD notifications. User-deletion and group-membership
 * change notifications are each typed by their resource data. Subscription lifecycle event
 * notifications share one type but go to separate methods for user subscriptions and group
 * subscriptions.
 */
using ApplicationCore.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ApplicationCore.Interfaces;

public interface IAzureAdNotificationProcessingService
{
    Task ProcessUserDeletionNotifications(List<AzureAdChangeNotification<AzureAdResourceDataUser>> azureAdChangeNotifications);
    Task ProcessGroupMembershipChangeNotifications(List<AzureAdChangeNotification<AzureAdResourceDataGroup>> azureAdChangeNotifications);

    Task ProcessUserSubscriptionLifecycleEventNotifications(List<AzureAdSubscriptionLifecycleEventNotification> subscriptionLifecycleEventNotifications);

    Task ProcessGroupSubscriptionLifecycleEventNotifications(List<AzureAdSubscriptionLifecycleEventNotification> subscriptionLifecycleEventNotifications);
}
