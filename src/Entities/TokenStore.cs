using ApplicationCore.Authorization;
using ApplicationCore.Interfaces;

namespace ApplicationCore.Entities;

/// <summary>
/// A store of tokens in an organisation. It is in a permission scope whose first component is the
/// system wildcard "*", or the token store "TKS" with id "0" (every store) or its own id.
/// </summary>
public class TokenStore : IObjectAuthPropertyCheck
{
    public int TokenStoreId { get; set; }

    public int OrgId { get; set; }

    /// <summary>
    /// The organisation's root store, where tokens go when no store is named; it cannot be deleted.
    /// </summary>
    public bool DefaultStore { get; set; }

    public async Task<bool> IsObjectWithinPermissionScope(List<PermissionScope> permissionScopes)
    {
        return permissionScopes.Any(ps => ps.FirstComponentCovers(ScopeTypes.TokenStore, TokenStoreId.ToString()));
    }

    public string GetAuthObjectId()
    {
        return TokenStoreId.ToString();
    }

    public string GetAuthObjectType()
    {
        return ScopeTypes.TokenStore;
    }

    public string GetAuthObjectOrgId()
    {
        return OrgId.ToString();
    }
}
