// Stand-in for Microsoft Graph's directory reads (users, groups, subscriptions, FIDO2 key
// registration): works on the in-memory tenants of AzureTenants. Users and groups are looked up
// there and handed out as copies bound to the identity source; subscriptions and registered FIDO2
// keys are written there.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using ApplicationCore.Entities;
using ApplicationCore.Entities.AzureAuthenticationMethods;
using ApplicationCore.Entities.Fido;
using ApplicationCore.Enums;
using ApplicationCore.Exceptions;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace Stubs;

public class AzureADService : IAzureADService
{
    private readonly AzureTenants _tenants;

    public AzureADService(AzureTenants tenants)
    {
        _tenants = tenants;
    }

    private AzureAdUser Copy(AzureAdIdentitySource source, AzureAdUser user) =>
        user == null
            ? null
            : new AzureAdUser(this)
            {
                Id = user.Id, DisplayName = user.DisplayName, GivenName = user.GivenName, Surname = user.Surname,
                Mail = user.Mail, MobilePhone = user.MobilePhone, Upn = user.Upn, AccountEnabled = user.AccountEnabled,
                OrgId = source.OrgId, IdentitySource = source
            };

    private static AuthenticationUser ToAuthenticationUser(AzureAdIdentitySource source, AzureAdUser user) =>
        user == null
            ? null
            : new AuthenticationUser
            {
                OrgId = source.OrgId, IdentitySourceId = source.IdentitySourceId,
                IdentitySourceType = IdentitySourceType.Entra, Uuid = user.Id, Upn = user.Upn,
                DisplayName = user.DisplayName, Email = user.Mail,
                FirstName = user.GivenName ?? "NO DATA", LastName = user.Surname ?? "NO DATA"
            };

    /// <summary>
    /// Only the subscription record is stored; no validation request is sent to serverUrl, unlike
    /// Graph, which rejects a new subscription whose notification URL does not echo back its
    /// validation token.
    /// </summary>
    private static AzureTenants.Subscription NewSubscription(string resource, string serverUrl) =>
        new()
        {
            Id = Guid.NewGuid().ToString(),
            ClientState = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            Resource = resource,
            NotificationUrl = serverUrl,
            ExpirationDateTime = DateTime.UtcNow.AddDays(3)
        };

    private AzureTenants.Subscription RequireSubscription(AzureAdIdentitySource source, string subscriptionId) =>
        _tenants.For(source).Subscriptions.FirstOrDefault(s => s.Id == subscriptionId) ??
        throw new AzureException("ResourceNotFound", $"Subscription '{subscriptionId}' not found.");

    private static void RequireGroup(AzureTenants.Tenant tenant, string groupId)
    {
        if (tenant.Groups.All(g => g.Id != groupId))
        {
            throw new AzureException("Request_ResourceNotFound", $"Resource '{groupId}' does not exist.");
        }
    }

    private static bool IsMember(AzureTenants.Tenant tenant, string userId, string groupId) =>
        tenant.GroupIdsOf(userId).Contains(groupId);

    /// <summary>
    /// Like every member here that throws NotImplementedException, this one has no behaviour in the
    /// stub, whereas the interface it stands in for returns directory data; any test path that
    /// reaches it fails.
    /// </summary>
    public Task<AzureAdPaginatedList<AzureAdUser>> GetAllAzureADUsers(AzureAdIdentitySource azureAdIdentitySource, string skipToken) => throw new NotImplementedException();

    public Task<AzureAdUser> GetUserFromAzureAD(AzureAdIdentitySource azureAdIdentitySource, string upn)
    {
        return Task.FromResult(Copy(azureAdIdentitySource, _tenants.For(azureAdIdentitySource).FindUserByUpn(upn)));
    }

    public Task<AzureAdUser> GetUserFromAzureADByEmail(AzureAdIdentitySource azureAdIdentitySource, string email) => throw new NotImplementedException();

    public Task<AzureAdUser> GetUserFromAzureById(AzureAdIdentitySource azureAdIdentitySource, string id)
    {
        var user = _tenants.For(azureAdIdentitySource).Users.FirstOrDefault(u => u.Id == id);
        return Task.FromResult(Copy(azureAdIdentitySource, user));
    }

    /// <summary>
    /// Keys are the UPNs exactly as asked; UPNs of no user get no entry.
    /// </summary>
    public async Task<Dictionary<string, AzureAdUser>> GetUsersFromAzureAD(AzureAdIdentitySource azureAdIdentitySource, List<string> upns)
    {
        var users = new Dictionary<string, AzureAdUser>();
        foreach (var upn in upns.Where(u => u != null).Distinct())
        {
            var user = await GetUserFromAzureAD(azureAdIdentitySource, upn);
            if (user != null)
            {
                users[upn] = user;
            }
        }

        return users;
    }

    public Task<AzureAdPaginatedList<AzureAdUser>> GetAzureADUsers(AzureAdIdentitySource azureAdIdentitySource, string skipToken, string searchValue, string domainValue, string companyNameValue, string groupId, string administrativeUnitId) => throw new NotImplementedException();

    public Task<AzureAdPaginatedList<AzureAdAdministrativeUnit>> GetAdministrativeUnits(AzureAdIdentitySource azureAdIdentitySource, string skipToken = null, string name = null) => throw new NotImplementedException();

    public Task<AzureAdPaginatedList<AzureAdGroup>> GetGroups(AzureAdIdentitySource azureAdIdentitySource, string skipToken = null, string name = null, List<string> groupIds = null) => throw new NotImplementedException();

    public Task<List<string>> CheckAzureUserGroupMembership(AzureAdIdentitySource azureAdIdentitySource, string azureUserId, List<string> groupIdsToCheck)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        var user = tenant.RequireUser(azureUserId);
        return Task.FromResult(groupIdsToCheck.Where(g => IsMember(tenant, user.Id, g)).ToList());
    }

    public Task<AzureAdGroup> GetGroup(AzureAdIdentitySource azureAdIdentitySource, string groupObjectId)
    {
        var group = _tenants.For(azureAdIdentitySource).Groups.FirstOrDefault(g => g.Id == groupObjectId);
        return Task.FromResult(group == null
            ? null
            : new AzureAdGroup
            {
                Id = group.Id, DisplayName = group.DisplayName, OrgId = azureAdIdentitySource.OrgId,
                IdentitySourceId = azureAdIdentitySource.IdentitySourceId
            });
    }

    public Task<List<AzureDomain>> GetDomains(AzureAdIdentitySource azureAdIdentitySource) => throw new NotImplementedException();

    public Task<FidoLoginCheckResult> HasUserLoggedInWithFidoToken(AzureAdIdentitySource azureAdIdentitySource, string userId, string fidoTokenDisplayName, DateTime dateTokenAssigned, DateTime? lastSignInCreatedDateSeen) => throw new NotImplementedException();

    public Task BatchFidoSignInCheck(AzureAdIdentitySource azureAdIdentitySource, List<AzureUserFidoLoginCheckRequest> requests) => throw new NotImplementedException();

    public Task<bool> IsUserMemberOfGroup(AzureAdIdentitySource azureAdIdentitySource, string upn, string groupId)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        var user = tenant.FindUser(upn);
        return Task.FromResult(user != null && IsMember(tenant, user.Id, groupId));
    }

    /// <summary>
    /// UPNs of the users in the group, directly or through nested groups.
    /// </summary>
    public Task<List<string>> GetTransitiveGroupMembers(AzureAdIdentitySource azureAdIdentitySource, string groupId)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        RequireGroup(tenant, groupId);
        return Task.FromResult(tenant.Users.Where(u => IsMember(tenant, u.Id, groupId)).Select(u => u.Upn).ToList());
    }

    public Task<bool> DoesTenantHaveP1orP2License(AzureAdIdentitySource azureAdIdentitySource) => throw new NotImplementedException();

    public Task<AzureTemporaryAccessPassPolicy> GetTemporaryAccessPassPolicy(AzureAdIdentitySource azureAdIdentitySource) => throw new NotImplementedException();

    public Task UpdateTemporaryAccessPassPolicy(AzureAdIdentitySource azureAdIdentitySource, AzureTemporaryAccessPassPolicy azureTemporaryAccessPassPolicy) => throw new NotImplementedException();

    public Task<bool> DoesTenantHaveP1orP2License(EntraCloudType entraCloudType, string tenantId, string applicationId, string applicationSecret) => throw new NotImplementedException();

    public async Task<Dictionary<string, string>> GetUuidByUpnMapByUpns(AzureAdIdentitySource azureAdIdentitySource, List<string> upns) =>
        (await GetUsersFromAzureAD(azureAdIdentitySource, upns)).ToDictionary(u => u.Key, u => u.Value.Id);

    public Task<Dictionary<string, string>> GetUpnByUuidMap(AzureAdIdentitySource azureAdIdentitySource, List<string> uuids) => throw new NotImplementedException();

    public Task<bool> DoesTenantUsingMultitenantRegistrationHaveP1orP2License(string tenantId, AzureMultitenantType azureMultitenantType) => throw new NotImplementedException();

    public Task<AzureAdGetIdentitySourceGroupMembershipChangesResult> GetIdentitySourceGroupMembershipChanges(AzureAdIdentitySource azureAdIdentitySource, int groupMembershipUpdateSubscriptionId, string deltaLink) => throw new NotImplementedException();

    public Task<GetIdentitySourceGroupMembershipWithDeltaResult> GetIdentitySourceGroupMembershipWithDelta(AzureAdIdentitySource azureAdIdentitySource, string groupObjectId) => throw new NotImplementedException();

    /// <summary>
    /// One entry per user found, with the ids of every group the user is in, directly or not.
    /// </summary>
    public Task<Dictionary<string, AzureAdUserGrV>> GetAzureAdUserGrVByUuid(AzureAdIdentitySource azureAdIdentitySource, List<string> uuids)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        var users = new Dictionary<string, AzureAdUserGrV>();
        foreach (var user in uuids.Distinct().Select(id => tenant.Users.FirstOrDefault(u => u.Id == id)).Where(u => u != null))
        {
            users[user.Id] = new AzureAdUserGrV
            {
                Id = user.Id, Upn = user.Upn, DisplayName = user.DisplayName,
                SeedDeliveryEmail = tenant.Attribute(user.Id, "seedDeliveryEmail"),
                GroupIds = tenant.GroupIdsOf(user.Id).ToList()
            };
        }

        return Task.FromResult(users);
    }

    /// <summary>
    /// Ids of the users that are direct members of the group.
    /// </summary>
    public Task<List<string>> GetGroupMembers(AzureAdIdentitySource azureAdIdentitySource, string groupObjectId)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        RequireGroup(tenant, groupObjectId);
        var members = tenant.GroupMembers.TryGetValue(groupObjectId, out var ids) ? ids : new List<string>();
        return Task.FromResult(members.Where(id => tenant.Users.Any(u => u.Id == id)).ToList());
    }

    public Task<AzureAdSubscription> CreateGroupMemberChangeSubscription(AzureAdIdentitySource azureAdIdentitySource, string serverUrl, string groupObjectId)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        RequireGroup(tenant, groupObjectId);
        var subscription = NewSubscription($"groups/{groupObjectId}/members", serverUrl);
        tenant.Subscriptions.Add(subscription);
        return Task.FromResult(new AzureAdSubscription { SubscriptionId = subscription.Id, ClientState = subscription.ClientState });
    }

    public Task DeleteSubscription(AzureAdIdentitySource azureAdIdentitySource, string subscriptionId)
    {
        _tenants.For(azureAdIdentitySource).Subscriptions.Remove(RequireSubscription(azureAdIdentitySource, subscriptionId));
        return Task.CompletedTask;
    }

    public Task<List<string>> GetUuidsForAllUsers(AzureAdIdentitySource azureAdIdentitySource) =>
        Task.FromResult(_tenants.For(azureAdIdentitySource).Users.Select(u => u.Id).ToList());

    public Task<AzureAdSubscription> CreateUserSubscription(AzureAdIdentitySource azureAdIdentitySource, string serverUrl)
    {
        var subscription = NewSubscription("users", serverUrl);
        _tenants.For(azureAdIdentitySource).Subscriptions.Add(subscription);
        return Task.FromResult(new AzureAdSubscription { SubscriptionId = subscription.Id, ClientState = subscription.ClientState });
    }

    public Task RenewSubscription(AzureAdIdentitySource azureAdIdentitySource, string subscriptionId)
    {
        // Renewal always moves the expiry to three days from now and works even on a subscription
        // already past its expiry, whereas Graph cannot renew a subscription once it has expired.
        RequireSubscription(azureAdIdentitySource, subscriptionId).ExpirationDateTime = DateTime.UtcNow.AddDays(3);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Hands out a fresh challenge, kept in the tenant until AssignFidoToken uses it.
    /// </summary>
    public Task<EntraCreationOptions> GetUserFidoCreationOptions(AzureAdIdentitySource azureAdIdentitySource, string userId)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        var user = tenant.RequireUser(userId);
        // The challenge has no expiry in this stub and stays valid until AssignFidoToken consumes
        // it or a later call overwrites it; Graph's FIDO2 creation options instead carry a
        // challenge timeout, after which the challenge is refused.
        var challenge = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        tenant.FidoChallenges[user.Id] = challenge;
        return Task.FromResult(new EntraCreationOptions
        {
            PublicKey = new EntraPublicKeyCredentialCreationOptions
            {
                Challenge = challenge,
                Rp = new FidoRelyingParty { Id = "login.microsoft.com", Name = "Microsoft" },
                User = new EntraPublicKeyCredentialUser
                {
                    Id = Base64Url.EncodeToString(System.Text.Encoding.UTF8.GetBytes(user.Id)),
                    Name = user.Upn,
                    DisplayName = user.DisplayName
                },
                Extensions = new Dictionary<string, JsonElement>
                {
                    ["hmacCreateSecret"] = JsonSerializer.SerializeToElement(true),
                    ["enforceCredentialProtectionPolicy"] = JsonSerializer.SerializeToElement(false),
                    ["credentialProtectionPolicy"] = JsonSerializer.SerializeToElement("userVerificationOptional")
                }
            }
        });
    }

    /// <summary>
    /// The challenge argument is the registration's client data JSON; its challenge must be the
    /// one handed out to the user. The key is stored as "{displayName}/{date}" and its method id
    /// is returned.
    /// </summary>
    public Task<string> AssignFidoToken(AzureAdIdentitySource azureAdIdentitySource, string upn, byte[] authDataCborBytes, byte[] signature, byte[][] arrayOfCertificateBytes, string challenge, string displayName)
    {
        // authDataCborBytes, signature and arrayOfCertificateBytes are ignored here and only the
        // challenge inside the client data is checked, whereas Entra verifies the key's
        // attestation and signature before registering a FIDO2 method.
        var tenant = _tenants.For(azureAdIdentitySource);
        var user = tenant.RequireUser(upn);
        var sent = JsonDocument.Parse(challenge).RootElement.GetProperty("challenge").GetString();
        if (!tenant.FidoChallenges.TryGetValue(user.Id, out var issued) || issued != sent)
        {
            throw new AzureException("invalidRequest", "The challenge does not match the one issued for this user.");
        }

        tenant.FidoChallenges.Remove(user.Id);
        var method = new AzureFido2AuthenticationMethod
        {
            Id = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16)),
            DisplayName = $"{displayName}/{DateTime.UtcNow:yyyy-MM-dd}"
        };
        AzureTenants.Tenant.EntryOf(tenant.Fido2Methods, user).Add(method);
        return Task.FromResult(method.Id);
    }

    /// <summary>
    /// True for an assignment whose user still has a FIDO2 method with its external token id.
    /// </summary>
    public Task<List<Tuple<TokenAssignment, bool>>> FidoTokenAssignmentCheck(AzureAdIdentitySource azureAdIdentitySource, List<TokenAssignment> fidoTokenAssignmentsToCheck)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        return Task.FromResult(fidoTokenAssignmentsToCheck
            .Select(a => Tuple.Create(a,
                a.IdentitySourceUserUuid != null &&
                tenant.Fido2Methods.TryGetValue(a.IdentitySourceUserUuid, out var methods) &&
                methods.Any(m => m.Id == a.ExternalTokenId)))
            .ToList());
    }

    public Task<string> GetUserUuidByUpn(AzureAdIdentitySource azureAdIdentitySource, string upn) => throw new NotImplementedException();

    public Task<Dictionary<string, bool>> CheckUserGroupMemberships(AzureAdIdentitySource azureAdIdentitySource, string upn, List<string> groupIdsToCheck)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        var user = tenant.RequireUser(upn);
        var memberships = new Dictionary<string, bool>();
        foreach (var groupId in groupIdsToCheck)
        {
            memberships[groupId] = IsMember(tenant, user.Id, groupId);
        }

        return Task.FromResult(memberships);
    }

    public Task<AzureAdUser> GetUserFromAzureByIdV2(AzureAdIdentitySource azureAdIdentitySource, string id) =>
        GetUserFromAzureById(azureAdIdentitySource, id);

    public Task<AzureAdUser> GetUserFromAzureADByOnPremisesSamAccountName(AzureAdIdentitySource azureAdIdentitySource, string onPremisesSamAccountName) => throw new NotImplementedException();

    public async Task<AuthenticationUser> GetAuthenticationUser(AzureAdIdentitySource azureAdIdentitySource, string upn, List<ServiceProviderAttribute> serviceProviderAttributes) =>
        ToAuthenticationUser(azureAdIdentitySource, await GetUserFromAzureAD(azureAdIdentitySource, upn));

    public Task<AuthenticationUser> GetAuthenticationUserByOnPremisesSamAccountName(AzureAdIdentitySource azureAdIdentitySource, string onPremisesSamAccountName, List<ServiceProviderAttribute> serviceProviderAttributes)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        var user = onPremisesSamAccountName == null
            ? null
            : tenant.Users.FirstOrDefault(u => string.Equals(tenant.Attribute(u.Id, "onPremisesSamAccountName"),
                onPremisesSamAccountName, StringComparison.OrdinalIgnoreCase));
        return Task.FromResult(ToAuthenticationUser(azureAdIdentitySource, user));
    }
}
