namespace ApplicationCore.Entities;

/// <summary>
/// A recorded member of a monitored group; the pair of subscription id (the group id) and user
/// UUID identifies it.
/// </summary>
public class IdentitySourceGroupMember
{
    public int GroupMembershipUpdateSubscriptionId { get; set; }

    public string UserUuid { get; set; }
}
