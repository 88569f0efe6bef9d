namespace ApplicationCore.Authorization;

/// <summary>
/// The scope part of a permission string, e.g. "IDS~2:GRP~5", as its ordered type~id components.
/// </summary>
public class PermissionScope
{
    public List<ScopeComponent> ScopeComponents { get; set; }

    /// <summary>
    /// True when the scope's first component is the system scope, or objectType with "0" (every
    /// object of that type) or one of objectIds.
    /// </summary>
    public bool FirstComponentCovers(string objectType, params string[] objectIds)
    {
        var first = ScopeComponents[0];
        return first.ObjectType == ScopeTypes.System ||
               (first.ObjectType == objectType && (first.ObjectId == "0" || objectIds.Contains(first.ObjectId)));
    }

    /// <summary>
    /// The answer of an object that belongs to no token store or identity source: only a scope
    /// whose first component is the system scope covers it.
    /// </summary>
    public static Task<bool> AnyIsSystemScope(List<PermissionScope> permissionScopes)
    {
        return Task.FromResult(permissionScopes.Any(ps =>
            ps.ScopeComponents != null && ps.ScopeComponents.Count > 0 &&
            ps.ScopeComponents[0].ObjectType == ScopeTypes.System));
    }
}
