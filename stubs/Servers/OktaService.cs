// Stand-in for Okta's API: an in-memory Okta org per Okta identity source (users, groups and the
// users' factors). Tests fill it with AddUser, RemoveUser, AddGroup and AddFactor; AssignToken and
// UnassignOktaUserToken add and remove factors, which later calls see.
using ApplicationCore.Entities;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace Stubs;

public class OktaService : IOktaService
{
    private class OktaOrg
    {
        public Dictionary<string, OktaUserProfile> Users { get; } = new();
        public Dictionary<string, OktaGroup> Groups { get; } = new();
        public Dictionary<string, HashSet<string>> MemberIdsByGroupId { get; } = new();
        public Dictionary<string, List<OktaFactor>> FactorsByUserId { get; } = new();
    }

    private readonly Dictionary<int, OktaOrg> _orgs = new();

    private OktaOrg Of(int identitySourceId)
    {
        if (!_orgs.TryGetValue(identitySourceId, out var org))
        {
            org = new OktaOrg();
            _orgs[identitySourceId] = org;
        }

        return org;
    }

    public void AddUser(int identitySourceId, string id, OktaUserProfile profile)
    {
        Of(identitySourceId).Users[id] = profile;
    }

    /// <summary>
    /// Deletes the user with its factors and group memberships.
    /// </summary>
    public void RemoveUser(int identitySourceId, string id)
    {
        var org = Of(identitySourceId);
        org.Users.Remove(id);
        org.FactorsByUserId.Remove(id);
        foreach (var members in org.MemberIdsByGroupId.Values)
        {
            members.Remove(id);
        }
    }

    public void AddGroup(int identitySourceId, string id, string name, params string[] memberIds)
    {
        var org = Of(identitySourceId);
        org.Groups[id] = new OktaGroup { Id = id, Profile = new OktaGroupProfile { Name = name } };
        org.MemberIdsByGroupId[id] = new HashSet<string>(memberIds);
    }

    public void AddFactor(int identitySourceId, string userId, OktaFactor factor)
    {
        var factors = Of(identitySourceId).FactorsByUserId;
        if (!factors.ContainsKey(userId))
        {
            factors[userId] = new List<OktaFactor>();
        }

        factors[userId].Add(factor);
    }

    private OktaUser ToOktaUser(OktaIdentitySource source, string id, OktaUserProfile profile)
    {
        return new OktaUser(this)
        {
            Id = id,
            OrgId = source.OrgId,
            IdentitySource = source,
            Profile = new OktaUserProfile
            {
                Login = profile.Login, FirstName = profile.FirstName, LastName = profile.LastName,
                Email = profile.Email, MobilePhone = profile.MobilePhone
            }
        };
    }

    private static OktaGroup Copy(OktaGroup group) =>
        new() { Id = group.Id, Profile = new OktaGroupProfile { Name = group.Profile?.Name } };

    private OktaUser FindByLogin(OktaIdentitySource source, string login)
    {
        var user = Of(source.IdentitySourceId).Users
            .FirstOrDefault(x => string.Equals(x.Value.Login, login, StringComparison.OrdinalIgnoreCase));
        return user.Key == null ? null : ToOktaUser(source, user.Key, user.Value);
    }

    /// <summary>
    /// This stub always throws NotImplementedException, where the service it imitates returns a
    /// page of Okta users for the query and next link.
    /// </summary>
    public Task<OktaPaginatedList<OktaUser>> GetOktaUsers(OktaIdentitySource oktaIdentitySource, string query,
        string nextLink) => throw new NotImplementedException();

    /// <summary>
    /// Null when the user is not in the org.
    /// </summary>
    public Task<OktaUser> GetOktaUser(OktaIdentitySource oktaIdentitySource, string id)
    {
        var users = Of(oktaIdentitySource.IdentitySourceId).Users;
        return Task.FromResult(id != null && users.TryGetValue(id, out var profile)
            ? ToOktaUser(oktaIdentitySource, id, profile)
            : null);
    }

    /// <summary>
    /// Copies of the user's factors (the caller changes them); an empty list for an unknown user.
    /// </summary>
    public Task<List<OktaFactor>> GetOktaUserTokens(OktaIdentitySource oktaIdentitySource, string id)
    {
        var factors = id != null && Of(oktaIdentitySource.IdentitySourceId).FactorsByUserId.TryGetValue(id, out var list)
            ? list
            : new List<OktaFactor>();
        return Task.FromResult(factors.Select(x => new OktaFactor
        {
            Id = x.Id, FactorType = x.FactorType, SerialNumber = x.SerialNumber, TokenId = x.TokenId,
            TokenAssignmentId = x.TokenAssignmentId, Activated = x.Activated, PinSet = x.PinSet
        }).ToList());
    }

    public Task<OktaTokenUnassignmentResult> UnassignOktaUserToken(OktaIdentitySource oktaIdentitySource, string userId,
        string factorId)
    {
        var org = Of(oktaIdentitySource.IdentitySourceId);
        var removed = userId != null && org.FactorsByUserId.TryGetValue(userId, out var factors) &&
                      factors.RemoveAll(x => x.Id == factorId) > 0;
        return Task.FromResult(removed
            ? new OktaTokenUnassignmentResult { OktaUserId = userId }
            : new OktaTokenUnassignmentResult
            {
                OktaUserId = userId,
                Error = true,
                ErrorCode = "E0000007",
                ErrorMessage = $"Not found: Resource not found: {factorId} (UserFactor)"
            });
    }

    /// <summary>
    /// Enrols a new factor for the user: "token:software:totp" for a TOTP product, otherwise
    /// "token:hotp". An unknown user gives an error result.
    /// </summary>
    public Task<OktaTokenAssignmentResult> AssignToken(OktaIdentitySource azureAdIdentitySource, string oktaUserId,
        OathOtpToken oathOtpToken)
    {
        if (oktaUserId == null || !Of(azureAdIdentitySource.IdentitySourceId).Users.ContainsKey(oktaUserId))
        {
            return Task.FromResult(new OktaTokenAssignmentResult
            {
                OktaUserId = oktaUserId,
                Error = true,
                ErrorMessage = $"Not found: Resource not found: {oktaUserId} (User)"
            });
        }

        var factor = new OktaFactor
        {
            Id = "ufs" + Guid.NewGuid().ToString("N")[..17],
            FactorType = (oathOtpToken.TokenProduct as OathOtpTokenProduct)?.Algorithm == "TOTP"
                ? "token:software:totp"
                : "token:hotp",
            Activated = true
        };
        AddFactor(azureAdIdentitySource.IdentitySourceId, oktaUserId, factor);
        return Task.FromResult(new OktaTokenAssignmentResult { OktaUserId = oktaUserId, OktaTokenId = factor.Id });
    }

    /// <summary>
    /// Logins match ignoring case, as in Okta; null when none matches.
    /// </summary>
    public Task<OktaUser> GetOktaUserByLogin(OktaIdentitySource oktaIdentitySource, string login)
    {
        return Task.FromResult(FindByLogin(oktaIdentitySource, login));
    }

    /// <summary>
    /// This stub always throws NotImplementedException, where the service it imitates creates the
    /// service application in Okta.
    /// </summary>
    public Task<OktaServiceAppCreationResult> CreateApplicationInOkta(OktaIdentitySourceCreationRequest request) =>
        throw new NotImplementedException();

    /// <summary>
    /// Looks up request.Upn; OktaUser stays null when no user has that login.
    /// </summary>
    public Task<OktaUserLookupResult> GetOktaUserByLoginBulkVersion(OktaIdentitySource oktaIdentitySource,
        BulkTokenRequest request)
    {
        return Task.FromResult(new OktaUserLookupResult
        {
            Request = request,
            OktaUser = FindByLogin(oktaIdentitySource, request.Upn)
        });
    }

    /// <summary>
    /// The groups the user is a member of; an empty list for an unknown user.
    /// </summary>
    public Task<List<OktaGroup>> GetOktaUserGroups(OktaIdentitySource oktaIdentitySource, string id)
    {
        var org = Of(oktaIdentitySource.IdentitySourceId);
        return Task.FromResult(org.MemberIdsByGroupId
            .Where(x => x.Value.Contains(id))
            .Select(x => Copy(org.Groups[x.Key]))
            .ToList());
    }

    /// <summary>
    /// This stub always throws NotImplementedException, where the service it imitates returns a
    /// page of Okta groups for the query and next link.
    /// </summary>
    public Task<OktaPaginatedList<OktaGroup>> GetOktaGroups(OktaIdentitySource oktaIdentitySource, string query,
        string nextLink) => throw new NotImplementedException();

    /// <summary>
    /// Null when the group is not in the org.
    /// </summary>
    public Task<OktaGroup> GetOktaGroup(OktaIdentitySource oktaIdentitySource, string id)
    {
        return Task.FromResult(id != null && Of(oktaIdentitySource.IdentitySourceId).Groups.TryGetValue(id, out var group)
            ? Copy(group)
            : null);
    }

    public Task<Dictionary<string, OktaUser>> GetOktaUserByIdMap(OktaIdentitySource oktaIdentitySource)
    {
        return Task.FromResult(Of(oktaIdentitySource.IdentitySourceId).Users
            .ToDictionary(x => x.Key, x => ToOktaUser(oktaIdentitySource, x.Key, x.Value)));
    }
}
