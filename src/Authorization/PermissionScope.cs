namespace ApplicationCore.Authorization;

/// <summary>
/// The scope part of a permission string, e.g. "IDS~2:GRP~5", as its ordered type~id components.
/// </summary>
public class PermissionScope
{
    public List<ScopeComponent> ScopeComponents { get; set; }
}
