using ApplicationCore.Authorization;
using ApplicationCore.Interfaces;

namespace ApplicationCore.Entities;

/// <summary>
/// A user of an Okta directory. Group scopes are checked against Okta through the service given at
/// construction; without one, only the "0" (every group) scope matches.
/// </summary>
public class OktaUser : IObjectAuthPropertyCheck
{
    private readonly IOktaService _oktaService;

    public OktaUser()
    {
    }

    public OktaUser(IOktaService oktaService)
    {
        _oktaService = oktaService;
    }

    public string Id { get; set; }

    public OktaUserProfile Profile { get; set; }

    public int OrgId { get; set; }

    public OktaIdentitySource IdentitySource { get; set; }

    /// <summary>
    /// The login is stored as UPN only when storeUpn is set.
    /// </summary>
    public User CreateUserFromOktaUser(bool storeUpn)
    {
        return new User(Profile.FirstName, Profile.LastName, Profile.Email, Profile.MobilePhone, OrgId,
            new UserIdentity { UserPrincipalName = Profile.Login, IdentityUUID = Id, IdentitySource = IdentitySource }, false,
            null, storeUpn ? Profile.Login : null);
    }

    /// <summary>
    /// Throws when IdentitySource is null, because its id is read.
    /// </summary>
    public UserIdentity CreateUserIdentityFromOktaUser()
    {
        return new UserIdentity { UserPrincipalName = Profile.Login, IdentityUUID = Id, IdentitySource = IdentitySource, IdentitySourceId = IdentitySource.IdentitySourceId };
    }

    /// <summary>
    /// Same rules as for a directory user: one-component scopes match the wildcard or this identity
    /// source ("0" for any); two-component scopes need IDS of this source then GRP, where "0" is
    /// every group and any other id is looked up in Okta.
    /// </summary>
    public async Task<bool> IsObjectWithinPermissionScope(List<PermissionScope> permissionScopes)
    {
        if (permissionScopes
            .Where(x => x.ScopeComponents.Count == 1)
            .Any(ps => ps.FirstComponentCovers(ScopeTypes.IdentitySource, IdentitySource.IdentitySourceId.ToString())))
        {
            return true;
        }

        List<OktaGroup> userGroups = null;
        foreach (var ps in permissionScopes.Where(x => x.ScopeComponents.Count == 2))
        {
            if (ps.ScopeComponents[0].ObjectType != "IDS" ||
                ps.ScopeComponents[0].ObjectId != IdentitySource.IdentitySourceId.ToString() ||
                ps.ScopeComponents[1].ObjectType != "GRP")
            {
                continue;
            }

            if (ps.ScopeComponents[1].ObjectId == "0")
            {
                return true;
            }

            if (_oktaService == null)
            {
                continue;
            }

            userGroups ??= await _oktaService.GetOktaUserGroups(IdentitySource, Id) ?? new List<OktaGroup>();
            if (userGroups.Any(g => g.Id == ps.ScopeComponents[1].ObjectId))
            {
                return true;
            }
        }

        return false;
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

/// <summary>
/// The profile attributes of an Okta user; Login is the user's sign-in name.
/// </summary>
public class OktaUserProfile
{
    public string Login { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string Email { get; set; }

    public string MobilePhone { get; set; }
}
