namespace ApplicationCore.Entities;

/// <summary>
/// The membership monitor of one directory group; keyed by GroupId, so a group has at most one.
/// Only a salted PBKDF2 hash of the directory subscription's client state is kept.
/// </summary>
public class GroupMembershipUpdateSubscription
{
    public int GroupId { get; set; }

    public Group Group { get; set; }

    public int IdentitySourceId { get; set; }

    public int OrgId { get; set; }

    /// <summary>
    /// The group's id in its directory.
    /// </summary>
    public string GroupIdentifier { get; set; }

    public string IdentitySourceSubscriptionIdentifier { get; set; }

    public byte[] IdentitySourceSubscriptionSecretSalt { get; set; }

    public byte[] IdentitySourceSubscriptionSecretHash { get; set; }
}
