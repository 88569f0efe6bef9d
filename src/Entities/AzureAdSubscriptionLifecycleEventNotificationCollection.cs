/*
 * Wraps a list of lifecycle event notifications under a property named Value.
 */
namespace ApplicationCore.Entities;

public class AzureAdSubscriptionLifecycleEventNotificationCollection
{
    public List<AzureAdSubscriptionLifecycleEventNotification> Value { get; set; }
}
