using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

/// <summary>
/// One user added to or removed from a monitored group.
/// </summary>
public class IdentitySourceGroupMemberChange
{
    public IdentitySourceGroupMembershipChangeType ChangeType { get; set; }

    public int GroupId { get; set; }

    /// <summary>
    /// The user's id in the directory.
    /// </summary>
    public string UserIdentifier { get; set; }
}
