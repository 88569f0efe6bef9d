/*
 * Represents a directory group as an authorization subject with type code "GRP". Whether a scope
 * covers it depends only on the scope's first component and the group's identity source.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Interfaces;

namespace ApplicationCore.Entities;

public class AzureAdGroup : AzureAdObject, IObjectAuthPropertyCheck
{
    public string DisplayName { get; set; }

    public int OrgId { get; set; }

    public int IdentitySourceId { get; set; }

    public async Task<bool> IsObjectWithinPermissionScope(List<PermissionScope> permissionScopes)
    {
        var allowed = false;
        // Returns true on the first matching scope and false for an empty list. For example,
        // ("IDS","0") matches any group, while ("IDS","5") matches only when IdentitySourceId is
        // 5.
        foreach (var ps in permissionScopes
                     .Where(ps => ps.ScopeComponents[0].ObjectType == "*" ||
                                  (ps.ScopeComponents[0].ObjectType == "IDS" &&
                                   (ps.ScopeComponents[0].ObjectId == "0" ||
                                    ps.ScopeComponents[0].ObjectId == IdentitySourceId.ToString()))))
        {
            allowed = true;
            break;
        }

        return allowed;
    }

    public string GetAuthObjectId()
    {
        return Id;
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
