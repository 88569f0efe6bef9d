using ApplicationCore.Authorization;
using ApplicationCore.Interfaces;

namespace ApplicationCore.Entities;

/// <summary>
/// A token of the inventory, held in one token store. Permissions on a token come through its
/// store: a scope whose first component is the system wildcard "*", or the token store "TKS"
/// with id "0" (every store) or this token's store id.
/// </summary>
public class Token : IObjectAuthPropertyCheck
{
    protected Token()
    {
    }

    protected Token(int tokenProductId, int tokenStoreId, string serialNumber, int orgId, bool assigned,
        int tokenConditionId, string assetNumber)
    {
        TokenProductId = tokenProductId;
        TokenStoreId = tokenStoreId;
        SerialNumber = serialNumber;
        OrgId = orgId;
        Assigned = assigned;
        TokenConditionId = tokenConditionId;
        AssetNumber = assetNumber;
    }

    public int TokenId { get; set; }

    public string SerialNumber { get; set; }

    /// <summary>
    /// Unique within an organisation when set; null when the token has none.
    /// </summary>
    public string AssetNumber { get; set; }

    public int OrgId { get; set; }

    public bool Assigned { get; set; }

    public int TokenProductId { get; set; }

    public TokenProduct TokenProduct { get; set; }

    public int TokenStoreId { get; set; }

    public TokenStore TokenStore { get; set; }

    public int TokenConditionId { get; set; }

    public TokenCondition TokenCondition { get; set; }

    public List<TokenAssignment> TokenAssignments { get; set; }

    public List<TokenNote> Notes { get; set; }

    public List<User> Users { get; set; }

    public List<UserIdentity> UserIdentities { get; set; }

    public async Task<bool> IsObjectWithinPermissionScope(List<PermissionScope> permissionScopes)
    {
        return permissionScopes.Any(ps => ps.FirstComponentCovers(ScopeTypes.TokenStore, TokenStoreId.ToString()));
    }

    public string GetAuthObjectId()
    {
        return TokenId.ToString();
    }

    public string GetAuthObjectType()
    {
        return "TOK";
    }

    public string GetAuthObjectOrgId()
    {
        return OrgId.ToString();
    }
}
