using ApplicationCore.Authorization;
using ApplicationCore.Interfaces;

namespace ApplicationCore.Entities;

/// <summary>
/// A directory group imported into the organisation, to which roles can be assigned.
/// </summary>
public class Group : IObjectAuthPropertyCheck
{
    public int GroupId { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// The group's id in its directory.
    /// </summary>
    public string ExternalId { get; set; }

    public int OrgId { get; set; }

    public int IdentitySourceId { get; set; }

    public IdentitySource IdentitySource { get; set; }

    public List<Role> Roles { get; set; }

    /// <summary>
    /// The membership monitor; null when none is enabled.
    /// </summary>
    public GroupMembershipUpdateSubscription MembershipSubscription { get; set; }

    /// <summary>
    /// In scope through a single-component scope that is the wildcard "*" or IDS naming this
    /// group's source (its id or "0"), or through IDS naming this source followed by GRP naming
    /// this group's directory id or "0" for every group.
    /// </summary>
    public Task<bool> IsObjectWithinPermissionScope(List<PermissionScope> permissionScopes)
    {
        var identitySourceId = IdentitySourceId.ToString();
        var allowed = permissionScopes
            .Where(ps => ps.ScopeComponents.Count == 1)
            .Any(ps => ps.FirstComponentCovers(ScopeTypes.IdentitySource, identitySourceId));

        allowed = allowed || permissionScopes
            .Where(ps => ps.ScopeComponents.Count == 2)
            .Any(ps => ps.ScopeComponents[0].ObjectType == ScopeTypes.IdentitySource &&
                       ps.ScopeComponents[0].ObjectId == identitySourceId &&
                       ps.ScopeComponents[1].ObjectType == "GRP" &&
                       (ps.ScopeComponents[1].ObjectId == "0" || ps.ScopeComponents[1].ObjectId == ExternalId));

        return Task.FromResult(allowed);
    }

    public string GetAuthObjectId()
    {
        return GroupId.ToString();
    }

    public string GetAuthObjectType()
    {
        return "GRP";
    }

    public string GetAuthObjectOrgId()
    {
        return OrgId.ToString();
    }
}
