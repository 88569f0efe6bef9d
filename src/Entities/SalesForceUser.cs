using ApplicationCore.Authorization;
using ApplicationCore.Interfaces;

namespace ApplicationCore.Entities;

/// <summary>
/// A user of a Salesforce org. Salesforce users have no groups here, so a group scope matches
/// only when it names every group ("0") of this identity source.
/// </summary>
public class SalesForceUser : IObjectAuthPropertyCheck
{
    public string Id { get; set; }

    public string Username { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string Email { get; set; }

    public int OrgId { get; set; }

    public int IdentitySourceId { get; set; }

    public Task<bool> IsObjectWithinPermissionScope(List<PermissionScope> permissionScopes)
    {
        var identitySourceId = IdentitySourceId.ToString();

        var allowed = permissionScopes.Any(ps =>
            (ps.ScopeComponents.Count == 1 && ps.FirstComponentCovers(ScopeTypes.IdentitySource, identitySourceId)) ||
            (ps.ScopeComponents.Count == 2 &&
             ps.ScopeComponents[0].ObjectType == "IDS" && ps.ScopeComponents[0].ObjectId == identitySourceId &&
             ps.ScopeComponents[1].ObjectType == "GRP" && ps.ScopeComponents[1].ObjectId == "0"));

        return Task.FromResult(allowed);
    }

    public string GetAuthObjectId()
    {
        return Id;
    }

    public string GetAuthObjectType()
    {
        return "USR";
    }

    public string GetAuthObjectOrgId()
    {
        return OrgId.ToString();
    }
}
