namespace ApplicationCore.Entities;

/// <summary>
/// A change notification from Microsoft Graph about a resource of type T.
/// </summary>
public class AzureAdChangeNotification<T>
{
    public string SubscriptionId { get; set; }

    public string ClientState { get; set; }

    public string TenantId { get; set; }

    public T ResourceData { get; set; }
}
