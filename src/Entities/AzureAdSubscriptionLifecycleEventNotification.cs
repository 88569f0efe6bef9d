/*
 * One subscription lifecycle event. LifecycleEvent is a plain string, so event names are not
 * checked when this object is filled.
 */
namespace ApplicationCore.Entities;

/// <summary>
/// @see https://learn.microsoft.com/en-us/graph/change-notifications-lifecycle-events?tabs=http
/// </summary>
public class AzureAdSubscriptionLifecycleEventNotification
{
    public string SubscriptionId { get; set; }
    public DateTime SubscriptionExpirationDateTime { get; set; }
    public string TenantId { get; set; }
    
    public string ClientState { get; set; }
    public string LifecycleEvent { get; set; }
}
