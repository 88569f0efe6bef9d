using ApplicationCore.Authorization;
using ApplicationCore.Interfaces;

namespace ApplicationCore.Entities;

/// <summary>
/// Base of every user directory (Azure AD, Okta, Salesforce, the local directory).
/// </summary>
public abstract class IdentitySource : IObjectAuthPropertyCheck
{
    protected IdentitySource()
    {
    }

    protected IdentitySource(string identitySourceName, int orgId, bool oneUserPerIdentitySourceToken,
        bool storeTokenAssignmentUpn, bool storeTokenAssignmentUserDisplayName, bool storeOperatorUpn,
        bool storeOperatorDisplayName)
    {
        IdentitySourceName = identitySourceName;
        OrgId = orgId;
        OneUserPerIdentitySourceToken = oneUserPerIdentitySourceToken;
        StoreTokenAssignmentUpn = storeTokenAssignmentUpn;
        StoreTokenAssignmentUserDisplayName = storeTokenAssignmentUserDisplayName;
        StoreOperatorUpn = storeOperatorUpn;
        StoreOperatorDisplayName = storeOperatorDisplayName;
    }

    public int IdentitySourceId { get; set; }

    public string IdentitySourceName { get; set; }

    public int OrgId { get; set; }

    public Organisation Organisation { get; set; }

    /// <summary>
    /// When set, a token may be assigned to only one user of this directory at a time.
    /// </summary>
    public bool OneUserPerIdentitySourceToken { get; set; }

    public bool StoreTokenAssignmentUpn { get; set; }

    public bool StoreTokenAssignmentUserDisplayName { get; set; }

    public bool StoreOperatorUpn { get; set; }

    public bool StoreOperatorDisplayName { get; set; }

    public List<Domain> Domains { get; set; }

    public List<TokenProfile> TokenProfiles { get; set; }

    /// <summary>
    /// The user deletion monitor; null when none is enabled.
    /// </summary>
    public IdentitySourceUserSubscription UserSubscription { get; set; }

    /// <summary>
    /// Only single-component scopes count: the system wildcard "*", or IDS naming this source by
    /// its id or by "0" for every source. A scope narrowed to a group never reaches the source.
    /// </summary>
    public Task<bool> IsObjectWithinPermissionScope(List<PermissionScope> permissionScopes)
    {
        return Task.FromResult(permissionScopes
            .Where(ps => ps.ScopeComponents.Count == 1)
            .Any(ps => ps.FirstComponentCovers(ScopeTypes.IdentitySource, IdentitySourceId.ToString())));
    }

    public string GetAuthObjectId()
    {
        return IdentitySourceId.ToString();
    }

    public string GetAuthObjectType()
    {
        return ScopeTypes.IdentitySource;
    }

    public string GetAuthObjectOrgId()
    {
        return OrgId.ToString();
    }
}
