namespace ApplicationCore.Entities;

/// <summary>
/// A directory's user deletion subscription. Only a salted PBKDF2 hash of its client state is kept.
/// </summary>
public class IdentitySourceUserSubscription
{
    public int IdentitySourceUserSubscriptionId { get; set; }

    public string SubscriptionIdentifier { get; set; }

    public byte[] SubscriptionSecretSalt { get; set; }

    public byte[] SubscriptionSecretHash { get; set; }
}
