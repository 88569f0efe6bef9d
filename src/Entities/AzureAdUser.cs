/*
 * Represents a directory user that can be turned into the program's User or UserIdentity and
 * checked against permission scopes. Access is granted through the user's identity source alone,
 * or through that source plus a group. For groups, the injected directory service is asked whether
 * the user's UPN belongs to the named group, so IdentitySource and Upn must be set before
 * checking.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Interfaces;

namespace ApplicationCore.Entities;

public class AzureAdUser : AzureAdObject, IObjectAuthPropertyCheck
{
    private readonly IAzureADService _azureADService;

    public AzureAdUser(IAzureADService azureADService)
    {
        _azureADService = azureADService;
    }

    public string DisplayName { get; set; }

    public string GivenName { get; set; }

    public string Surname { get; set; }

    public string Mail { get; set; }

    public string MobilePhone { get; set; }

    public int OrgId { get; set; }

    public AzureAdIdentitySource IdentitySource { get; set; }

    public string Upn { get; set; }

    public bool AccountEnabled { get; set; }

    public User CreateUserFromAdUser(bool storeDisplayName, bool storeUpn)
    {
        // The display name and UPN copies are kept only when their flags are true, otherwise they
        // are null. Unlike CreateUserIdentityFromAdUser, the identity built here leaves
        // IdentitySourceId unset.
        return new User(GivenName, Surname, Mail, MobilePhone, OrgId,
            new UserIdentity { UserPrincipalName = Upn, IdentityUUID = Id, IdentitySource = IdentitySource}, false,
            storeDisplayName ? DisplayName : null, storeUpn ? Upn : null);
    }
    
    public UserIdentity CreateUserIdentityFromAdUser()
    {
        // Reads IdentitySource.IdentitySourceId, so a null IdentitySource throws a
        // NullReferenceException.
        return new UserIdentity {UserPrincipalName = Upn, IdentityUUID = Id, IdentitySource = IdentitySource, IdentitySourceId = IdentitySource.IdentitySourceId};
    }

    public async Task<bool> IsObjectWithinPermissionScope(List<PermissionScope> permissionScopes)
    {
        var allowed = false;

        //test for permissions through an identity source
        foreach (var ps in permissionScopes
                     .Where(x => x.ScopeComponents.Count == 1).Where(ps =>
                         ps.ScopeComponents[0].ObjectType == "*" ||
                         (ps.ScopeComponents[0].ObjectType == "IDS" &&
                          (ps.ScopeComponents[0].ObjectId == "0" ||
                           ps.ScopeComponents[0].ObjectId == IdentitySource.IdentitySourceId.ToString()))))
        {
            allowed = true;
            break;
        }

        //test for permissions through a group in an identity source
        foreach (var ps in permissionScopes
                     .Where(x => x.ScopeComponents.Count == 2))
        {
            // Only two-component scopes reach here, and the first component must name this user's
            // source exactly, because "0" is no wildcard in this position. A group id of "0"
            // matches any group. Otherwise a scope such as [IDS 3, GRP "abc"], for a user of
            // source 3, calls IsUserMemberOfGroup(source, Upn, "abc"). Because && short-circuits,
            // the service is called only after every earlier test passes. Scopes with any other
            // component count never grant access.
            if (ps.ScopeComponents[0].ObjectType == "IDS" &&
                ps.ScopeComponents[0].ObjectId == IdentitySource.IdentitySourceId.ToString() &&
                ps.ScopeComponents[1].ObjectType == "GRP" && (ps.ScopeComponents[1].ObjectId == "0" ||
                                                              await _azureADService
                                                                  .IsUserMemberOfGroup(IdentitySource,
                                                                      Upn,
                                                                      ps.ScopeComponents[1].ObjectId)))
            {
                allowed = true;
                break;
            }
        }

        return allowed;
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
