/*
 * Pairs a subscription id with the client state string stored for it.
 */
namespace ApplicationCore.Entities;

public class AzureAdSubscription
{
    public string SubscriptionId { get; set; }

    public string ClientState { get; set; }
}
