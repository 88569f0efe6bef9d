/*
 * Integration tests that drive the user, group, role, lookup and directory-subscription services
 * end to end inside a TestApp and then check both the database and the directory state kept by
 * app.Stub. Each fact builds its own TestApp, seeds organisation 1 with AddOrganisation, and adds
 * sources, users, tokens, groups and roles through the static builders, all of which hard-code
 * OrgId 1. Services come from app.Get. Work that the services queue is awaited with
 * WaitForProcessor before any assertion reads app.Db(). Refusals are checked through the exception
 * type and, where given, the exact message text.
 */
using System.Security.Cryptography;
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.EventArguments;
using ApplicationCore.Exceptions;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Specifications;
using Microsoft.EntityFrameworkCore;
using Stubs;
using Web;
using Xunit;

namespace ApplicationCore.Tests;

/// <summary>
/// Each fact creates and disposes its own TestApp through a using declaration, and every helper is
/// static, so nothing carries over from one test to another.
/// </summary>
public class UsersAndGroupsTests
{
    /// <summary>
    /// Requester name passed to every request constructor; no test varies it.
    /// </summary>
    private const string Admin = "Admin";

    /// <summary>
    /// A claim of organisation 1 that reaches only the token objects: no user, group or directory operation.
    /// </summary>
    private const string TokensOnly = "1/*~0/0/*/TOK";

    /// <summary>
    /// Turns on the activity log with 30 days of retention; J11 depends on this when it reads the
    /// ActivityLog rows written by user deletion. The returned entity is the saved organisation,
    /// which one test passes to LocalIdentitySource.
    /// </summary>
    private static Task<Organisation> AddOrganisation(TestApp app) =>
        app.Add(new Organisation("Org", 1, false, false, null, null, false, false, "uc", "cac", "acme", true)
        {
            ActivityLogEnabled = true,
            ActivityLogRetentionDays = 30,
        });

    /// <summary>
    /// Builds an Entra source that is not yet saved. Its tenant id defaults to "tenant-1", and
    /// notifications and EAM lookups are matched against that id. The params domains become the
    /// source's Domains; AddDirectories passes contoso.example and other.example here.
    /// </summary>
    private static AzureAdIdentitySource Azure(string tenantId = "tenant-1", params Domain[] domains) =>
        new("Entra", 1, "app", "secret", tenantId, null, null, null, null, null, null, AzureMultitenantType.Disabled,
            false, true, true, false, null, null, true, true, EntraCloudType.Global, false)
        {
            Domains = domains.ToList(),
        };

    /// <summary>
    /// DisplayName is built from the two names, so the defaults give "Alice Smith", which J35 and
    /// J36 assert. Mail is set to the UPN.
    /// </summary>
    private static AzureAdUser AzureUser(string id, string upn, string givenName = "Alice", string surname = "Smith") =>
        new(null) { Id = id, Upn = upn, GivenName = givenName, Surname = surname, DisplayName = $"{givenName} {surname}", Mail = upn };

    /// <summary>
    /// Links a user to the source through a single identity whose UUID and UPN are both uuid. The
    /// first name "F" is what J11 counts among the surviving users.
    /// </summary>
    private static User DirectoryUser(IdentitySource source, string uuid) =>
        new("F", "L", null, null, 1, new UserIdentity { IdentitySourceId = source.IdentitySourceId, IdentityUUID = uuid, UserPrincipalName = uuid }, false, null, null);

    private static User LocalUser(string firstName, bool defaultUser = false) =>
        new(firstName, "Local", $"{firstName.ToLower()}@acme.example", "+440000", 1, defaultUser, false, false, null);

    /// <summary>
    /// OATH tokens with the given serials, in a store, product and condition of their own.
    /// </summary>
    private static async Task<List<OathOtpToken>> AddTokens(TestApp app, params string[] serials)
    {
        // Every call adds its own condition, store and product. No test calls it more than once,
        // so each store is the only default store.
        var condition = await app.Add(new TokenCondition { Name = "Good", CanBeAssigned = true, DefaultCondition = true });
        var store = await app.Add(new TokenStore { OrgId = 1, DefaultStore = true });
        var product = await app.Add(new OathOtpTokenProduct { DisplayName = "OTP", HmacHash = "SHA1", OtpDigits = 6, TimeInterval = 30, Algorithm = "TOTP" });
        // All tokens share the same product, store, condition and key bytes and differ only in
        // serial. J11 reads the serial back in its activity text, for example "token T1".
        var tokens = serials.Select(s => new OathOtpToken(product.TokenProductId, store.TokenStoreId, s, [1, 2, 3], 0, 1, true, condition.TokenConditionId, null)).ToList();
        // app.Add takes one object followed by params, so the list is split into its head and the
        // rest. At least one serial is required, because tokens[0] throws on an empty list.
        await app.Add(tokens[0], tokens.Skip(1).ToArray<object>());
        return tokens;
    }

    /// <summary>
    /// Reads TokenId from the token, so the token must already be saved, which AddTokens ensures.
    /// upn is optional; in J11, the assignment with a UPN and the one without it produce different
    /// activity messages.
    /// </summary>
    private static TokenAssignment Assignment(IdentitySource source, string uuid, Token token, string upn = null) =>
        new() { OrgId = 1, IdentitySourceId = source.IdentitySourceId, IdentitySourceUserUuid = uuid, TokenId = token.TokenId, TokenProductType = TokenProductType.OathOtpToken, Activated = true, Upn = upn };

    /// <summary>
    /// Returns an unsaved role with one permission per operation string, each scoped as "*" with
    /// scope id 0 and object "TOK". GeneratePermissionListFromGroupMembership hands back these
    /// operation strings, which is what J17 and the Okta test compare.
    /// </summary>
    private static Role Role(string name, params string[] operations) =>
        new(null, name, name, false)
        {
            OrgId = 1,
            Permissions = operations.Select(o => new Permission(null, null, o, 0, "TOK", null) { OrgId = 1, ScopeType = "*", ScopeId = 0 }).ToList(),
        };

    /// <summary>
    /// The salted hash under which a subscription's client state is kept, as the services store it.
    /// </summary>
    private static (byte[] Salt, byte[] Hash) Secret(string clientState)
    {
        // A fresh random 16-byte salt on every call means two calls with the same client state
        // produce different hashes.
        var salt = RandomNumberGenerator.GetBytes(16);
        // PBKDF2 with SHA-512, 50 iterations and 32 output bytes. The check after SyncUsers
        // repeats this exact derivation to confirm the stored hash, so these parameters must stay
        // the same as the services' own.
        return (salt, new Rfc2898DeriveBytes(clientState, salt, 50, HashAlgorithmName.SHA512).GetBytes(32));
    }

    /// <summary>
    /// The roles are attached in memory, so adding the group saves its roles with it, as the Okta
    /// test does with inline roles.
    /// </summary>
    private static Group GroupOf(int identitySourceId, string externalId, string name, params Role[] roles) =>
        new() { OrgId = 1, IdentitySourceId = identitySourceId, ExternalId = externalId, Name = name, Roles = roles.ToList() };

    /// <summary>
    /// The monitor of the group's membership under the directory's subscription id, with the
    /// client state kept as the services keep it, if one is given.
    /// </summary>
    private static GroupMembershipUpdateSubscription Subscription(Group group, string subscriptionId, string clientState = null)
    {
        // With no client state the default tuple leaves both salt and hash null. J16's Sales
        // subscription is stored this way.
        var secret = clientState == null ? default : Secret(clientState);
        return new()
        {
            GroupId = group.GroupId, IdentitySourceId = group.IdentitySourceId, OrgId = 1, GroupIdentifier = group.ExternalId,
            IdentitySourceSubscriptionIdentifier = subscriptionId, IdentitySourceSubscriptionSecretSalt = secret.Salt, IdentitySourceSubscriptionSecretHash = secret.Hash,
        };
    }

    /// <summary>
    /// The interface is cast to the concrete class to reach WaitForProcessor. The cast throws if
    /// TestApp registers another implementation.
    /// </summary>
    private static RequestProcessingManagementService Queue(TestApp app) =>
        (RequestProcessingManagementService)app.Get<IRequestProcessingManagementService>();

    /// <summary>
    /// A user deletion notification; it names the tenant in upper case, where the source stores
    /// "tenant-1" (tenant ids compare ignoring case).
    /// </summary>
    private static AzureAdChangeNotification<AzureAdResourceDataUser> UserDeleted(string subscriptionId, string clientState, string uuid) =>
        new() { TenantId = "TENANT-1", SubscriptionId = subscriptionId, ClientState = clientState, ResourceData = new AzureAdResourceDataUser { Id = uuid } };

    // ---------------------------------------------------------------- J11 Azure AD notifications

    [Fact]
    public async Task J11_AzureAdNotifications()
    {
        // Three tenant users exist when the monitor is created, so the sweep made at creation
        // removes nothing. gone2 has only an assignment and no local user.
        using var app = new TestApp();
        await AddOrganisation(app);
        var source = await app.Add(Azure());
        // Tenant state is keyed by the source id, so the entries added here are the ones the
        // services see for this source.
        var tenant = app.Stub<AzureTenants>().For(source.IdentitySourceId);
        tenant.Users.AddRange([AzureUser("keep", "keep@contoso.example"), AzureUser("gone1", "gone1@contoso.example"), AzureUser("gone2", "gone2@contoso.example")]);
        var tokens = await AddTokens(app, "T1", "T2", "T3");
        // keep and gone1 have local users and identities, while gone2 has only a token assignment.
        // This lets the test cover deletion both with and without a local user.
        await app.Add(DirectoryUser(source, "gone1"), DirectoryUser(source, "keep"),
            Assignment(source, "gone1", tokens[0], "gone1@contoso.example"), Assignment(source, "gone2", tokens[1]), Assignment(source, "keep", tokens[2]));
        // Creating the monitor registers a subscription in the tenant. Its generated ClientState
        // is the only value the notifications below can match.
        await app.Get<IUserService>().CreateUserDeletionSubscription(new IdentitySourceCreateUserSubscriptionRequest(ServiceType.AdminConsole, Admin, "1")
        {
            IdentitySourceId = source.IdentitySourceId, ServerUrl = "https://notify.example", PermissionsClaimValue = TestApp.AllPermissions,
        });
        // Exactly one directory subscription is expected. Its Id and ClientState are reused in the
        // notifications.
        var subscription = Assert.Single(tenant.Subscriptions);
        // The gone users are removed only after the subscription exists. Processing therefore
        // finds them missing from the directory, while creation found them present.
        tenant.Users.RemoveAll(u => u.Id.StartsWith("gone"));

        // The first and the last notification carry a wrong client state and are dropped; the
        // other two are queued as one request of the tenant and processed by
        // UserService.ProcessUsersDeletion.
        await app.Get<IAzureAdNotificationProcessingService>().ProcessUserDeletionNotifications(
        [
            UserDeleted(subscription.Id, "wrong", "keep"),
            UserDeleted(subscription.Id, subscription.ClientState, "gone1"),
            UserDeleted(subscription.Id, subscription.ClientState, "gone2"),
            UserDeleted(subscription.Id, "wrong", "keep"),
        ]);
        // Processing runs on a queue processor named after the source id. The database is read
        // only after it finishes.
        await Queue(app).WaitForProcessor($"AUDPR{source.IdentitySourceId}");

        var db = app.Db();
        // Only keep's rows survive. The wrong-state notifications about keep deleted nothing, even
        // though keep is still in the directory.
        Assert.Equal(["keep"], await db.Set<TokenAssignment>().Select(x => x.IdentitySourceUserUuid).ToListAsync());
        Assert.Equal(["keep"], await db.Set<UserIdentity>().Select(x => x.IdentityUUID).ToListAsync());
        // Both directory users were created with first name "F", so a single "F" means gone1's
        // user was deleted and keep's remains.
        Assert.Equal(["F"], await db.Set<User>().Select(x => x.FirstName).ToListAsync());
        // Ordered by id, the rows follow processing order. gone1's assignment had a UPN and gets
        // the message naming it, while gone2's had none and gets the generic directory message.
        Assert.Equal(
            ["Token assignment for token T1 deleted due to the user gone1@contoso.example being removed from the directory ",
             "Token assignment for token T2 deleted due to user deletion in directory"],
            await db.Set<ActivityLog>().OrderBy(x => x.ActivityLogId).Select(x => x.ActivityDescription).ToListAsync());
    }

    /// <summary>
    /// Sets up one monitored group with client state "group-state", one assignment for u1, and
    /// three tenant subscriptions of which only sub-g1 is stored locally.
    /// </summary>
    [Fact]
    public async Task GroupChangesAreQueuedAndUnknownSubscriptionsRemovedFromTheDirectory()
    {
        using var app = new TestApp();
        await AddOrganisation(app);
        var source = await app.Add(Azure());
        var group = await app.Add(GroupOf(source.IdentitySourceId, "g1", "Staff"));
        await app.Add(Subscription(group, "sub-g1", "group-state"));
        var tokens = await AddTokens(app, "T1");
        await app.Add(Assignment(source, "u1", tokens[0]));
        var tenant = app.Stub<AzureTenants>().For(source.IdentitySourceId);
        // stale-users and stale-group match no stored monitor. They exist only in the tenant, so
        // the test can see them being removed.
        tenant.Subscriptions.AddRange(new[] { "sub-g1", "stale-users", "stale-group" }.Select(id => new AzureTenants.Subscription { Id = id }));
        var service = app.Get<IAzureAdNotificationProcessingService>();
        // Every change reports u1 as removed from the group. The test later checks that this
        // leaves u1's token assignment in place.
        AzureAdChangeNotification<AzureAdResourceDataGroup> Change(string subscriptionId, string clientState) => new()
        {
            TenantId = "tenant-1", SubscriptionId = subscriptionId, ClientState = clientState,
            ResourceData = new AzureAdResourceDataGroup { MembersAtDelta = [new DeltaGroupMember { Id = "u1", Removed = "deleted" }] },
        };

        // A membership change of the monitored group is queued for GroupMembershipService, which
        // stops at its licence check.
        await service.ProcessGroupMembershipChangeNotifications([Change("sub-g1", "group-state")]);
        // The task is kept and compared with Task.CompletedTask before it is awaited, so the test
        // checks that a processor is pending for that key, not only that waiting finished.
        var queued = Queue(app).WaitForProcessor($"AGMCPR{source.IdentitySourceId}");
        Assert.NotSame(Task.CompletedTask, queued);
        await queued;

        // The source has no user deletion monitor, and no group monitor of that id: both
        // directory subscriptions are removed, and nothing is deleted locally.
        await service.ProcessUserDeletionNotifications([UserDeleted("stale-users", "x", "u1")]);
        await service.ProcessGroupMembershipChangeNotifications([Change("stale-group", "x")]);
        // Both processor keys are awaited, because the user and group notifications are handled by
        // different processors.
        await Queue(app).WaitForProcessor($"AUDPR{source.IdentitySourceId}");
        await Queue(app).WaitForProcessor($"AGMCPR{source.IdentitySourceId}");
        // sub-g1 stays because it is stored for the group; the two stale ids are removed.
        Assert.Equal(["sub-g1"], tenant.Subscriptions.Select(s => s.Id));
        // The single assignment survives both the user deletion and the group removal notices.
        Assert.Equal(1, await app.Db().Set<TokenAssignment>().CountAsync());
    }

    [Fact]
    public async Task LifecycleNotificationsRenewOnlySubscriptionsWhoseSecretMatches()
    {
        using var app = new TestApp();
        await AddOrganisation(app);
        var source = await app.Add(Azure());
        var group = await app.Add(GroupOf(source.IdentitySourceId, "g1", "Staff"));
        // Only the salt and hash are stored. The plain state "user-state" is what a genuine
        // lifecycle notification must carry.
        var (userSalt, userHash) = Secret("user-state");
        var db = app.Db();
        // The source is loaded through this context and given its user subscription. The group
        // monitor is added in the same SaveChangesAsync, so both are stored together.
        var stored = await db.Set<AzureAdIdentitySource>().SingleAsync();
        stored.UserSubscription = new IdentitySourceUserSubscription { SubscriptionIdentifier = "sub-users", SubscriptionSecretSalt = userSalt, SubscriptionSecretHash = userHash };
        db.Add(Subscription(group, "sub-group", "group-state"));
        await db.SaveChangesAsync();
        // Every tenant subscription starts one hour expired, so any renewal shows as a later
        // expiry.
        var past = DateTime.UtcNow.AddHours(-1);
        var tenant = app.Stub<AzureTenants>().For(source.IdentitySourceId);
        // sub-unknown has no stored counterpart for either the source or the group.
        tenant.Subscriptions.AddRange(new[] { "sub-users", "sub-group", "sub-unknown" }.Select(id => new AzureTenants.Subscription { Id = id, ExpirationDateTime = past }));
        var service = app.Get<IAzureAdNotificationProcessingService>();
        AzureAdSubscriptionLifecycleEventNotification Event(string id, string state) =>
            new() { TenantId = "tenant-1", SubscriptionId = id, ClientState = state, LifecycleEvent = "reauthorizationRequired" };

        // A wrong client state leaves a subscription to lapse.
        await service.ProcessUserSubscriptionLifecycleEventNotifications([Event("sub-users", "wrong")]);
        await service.ProcessGroupSubscriptionLifecycleEventNotifications([Event("sub-group", "wrong")]);
        // Neither wrong-state event changed an expiry; each subscription still holds the past
        // time.
        Assert.All(tenant.Subscriptions, s => Assert.Equal(past, s.ExpirationDateTime));

        // The matching ones are renewed; a group subscription that is not stored is removed.
        await service.ProcessUserSubscriptionLifecycleEventNotifications([Event("sub-users", "user-state")]);
        // The matching group event and the unknown one are sent together in one batch.
        await service.ProcessGroupSubscriptionLifecycleEventNotifications([Event("sub-group", "group-state"), Event("sub-unknown", "x")]);
        // sub-unknown is removed, and the two stored subscriptions remain in their original order.
        Assert.Equal(["sub-users", "sub-group"], tenant.Subscriptions.Select(s => s.Id));
        // Renewal moves each expiry more than two days ahead of now.
        Assert.All(tenant.Subscriptions, s => Assert.True(s.ExpirationDateTime > DateTime.UtcNow.AddDays(2)));
    }

    // ---------------------------------------------------------------- J16 group membership sync

    [Fact]
    public async Task J16_GroupMembershipSync()
    {
        // Two tenant users are both members of g1. Staff (g1) has no monitor, while Sales (g2) has
        // one without a client state, mirrored by a tenant subscription on g2's members.
        using var app = new TestApp();
        await AddOrganisation(app);
        var source = await app.Add(Azure());
        var tenant = app.Stub<AzureTenants>().For(source.IdentitySourceId);
        tenant.Users.AddRange([AzureUser("u1", "u1@contoso.example"), AzureUser("u2", "u2@contoso.example")]);
        tenant.Groups.AddRange([new AzureAdGroup { Id = "g1", DisplayName = "Staff" }, new AzureAdGroup { Id = "g2", DisplayName = "Sales" }]);
        tenant.GroupMembers["g1"] = ["u1", "u2"];
        var staff = await app.Add(GroupOf(source.IdentitySourceId, "g1", "Staff"));
        var sales = await app.Add(GroupOf(source.IdentitySourceId, "g2", "Sales"));
        await app.Add(Subscription(sales, "sub-g2"));
        tenant.Subscriptions.Add(new AzureTenants.Subscription { Id = "sub-g2", Resource = "groups/g2/members" });
        var service = app.Get<IGroupMembershipService>();
        var progress = new List<ProgressEventArgs>();
        // Progress events are collected so the test can check the message each operation ends
        // with.
        service.OnTaskProgress += (_, e) => progress.Add(e);

        // Enabling, syncing and processing a group's membership need a licence, which no
        // organisation can hold here: the first two end in the licence message, the third writes nothing.
        await service.CreateGroupMembershipUpdateSubscription(new IdentitySourceCreateGroupMemberSyncRequest(ServiceType.AdminConsole, Admin, "1")
        {
            OrgId = 1, GroupId = staff.GroupId, ServerUrl = "https://notify.example", PermissionsClaimValue = TestApp.AllPermissions,
        });
        await service.SyncGroupSubscriptionMembers(new IdentitySourceGroupMemberSyncRequest(ServiceType.AdminConsole, Admin, "1")
        {
            OrgId = 1, GroupId = sales.GroupId, ServerUrl = "https://notify.example", PermissionsClaimValue = TestApp.AllPermissions,
        });
        // A single member addition for u1 to Sales is passed straight to the processing method,
        // without going through the queue.
        await service.ProcessAzureGroupMembershipChanges(new AzureGroupMembershipChangeProcessingRequest
        {
            AzureAdIdentitySource = source,
            MemberChanges = [new IdentitySourceGroupMemberChange { ChangeType = IdentitySourceGroupMembershipChangeType.Added, GroupId = sales.GroupId, UserIdentifier = "u1" }],
        }, CancellationToken.None);
        // Only create and sync report progress; the processing call adds no event.
        Assert.Equal(2, progress.Count);
        Assert.All(progress, p => Assert.Equal((true, "Your Organisation does not have enough licenses to complete this action"), (p.Finished, p.Message)));
        // The refused processing wrote no group member rows.
        Assert.Empty(await app.Db().Set<IdentitySourceGroupMember>().ToListAsync());

        // Deleting a monitor needs no licence: the directory subscription and the row go.
        await service.DeleteGroupMembershipUpdateSubscription(sales.GroupId);
        Assert.Empty(tenant.Subscriptions);
        Assert.Empty(await app.Db().Set<GroupMembershipUpdateSubscription>().ToListAsync());

        // Staff never had a monitor, so deleting one is refused with an ArgumentException.
        Assert.Equal("Subscription not found",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.DeleteGroupMembershipUpdateSubscription(staff.GroupId))).Message);
    }

    // ---------------------------------------------------------------- J17 groups

    [Fact]
    public async Task J17_Groups()
    {
        using var app = new TestApp();
        await AddOrganisation(app);
        var source = await app.Add(Azure());
        var tenant = app.Stub<AzureTenants>().For(source.IdentitySourceId);
        tenant.Users.Add(AzureUser("u1", "u1@contoso.example"));
        // g4 is the only group with a DisplayName, and import takes the stored name from it. g3
        // lists g1 as a member, which nests u1 inside g3.
        tenant.Groups.AddRange([new AzureAdGroup { Id = "g1" }, new AzureAdGroup { Id = "g2" }, new AzureAdGroup { Id = "g3" }, new AzureAdGroup { Id = "g4", DisplayName = "Helpdesk" }]);
        tenant.GroupMembers["g1"] = ["u1"];
        tenant.GroupMembers["g3"] = ["g1"];
        // Readers grants two operations, and Deleters and Spare one each. No role is assigned to a
        // group until the service calls below.
        Role readers = Role("Readers", "RD", "UP"), deleters = Role("Deleters", "DE"), spare = Role("Spare", "AS");
        await app.Add(readers, deleters, spare);
        var g1 = await app.Add(GroupOf(source.IdentitySourceId, "g1", "G1"));
        // app.Add returns its first argument, so g2 holds G2, while G3 is saved alongside it
        // without a variable.
        var g2 = await app.Add(GroupOf(source.IdentitySourceId, "g2", "G2"), GroupOf(source.IdentitySourceId, "g3", "G3"));
        var service = app.Get<IGroupService>();
        GroupRoleAssignmentRequest Assign(int groupId, int roleId, string claim = TestApp.AllPermissions) =>
            new(ServiceType.AdminConsole, Admin, "1") { GroupId = groupId, RoleId = roleId, PermissionsClaimValue = claim };

        // g1 gets Readers, then Deleters; G2 (not a group of u1) gets Spare. u1 is in g1, and in
        // g3 through g1, which holds no role.
        await service.AssignRoleToGroup(Assign(g1.GroupId, readers.RoleId));
        await service.AssignRoleToGroup(Assign(g1.GroupId, deleters.RoleId));
        await service.AssignRoleToGroup(Assign(g2.GroupId, spare.RoleId));
        var permissions = await service.GeneratePermissionListFromGroupMembership(source.IdentitySourceId, "u1");
        // The result is sorted before comparison, so the order of permissions from the service
        // does not matter. AS is missing because G2 is not one of u1's groups.
        Assert.Equal(["DE", "RD", "UP"], permissions.Select(p => p.ObjectOperation).Order());

        await service.UnassignRoleFromGroup(new GroupRoleUnassignmentRequest(ServiceType.AdminConsole, Admin, "1") { GroupId = g1.GroupId, RoleId = readers.RoleId, PermissionsClaimValue = TestApp.AllPermissions });
        // After Readers is unassigned, only the Deleters operation remains for u1.
        permissions = await app.Get<IGroupService>().GeneratePermissionListFromGroupMembership(source.IdentitySourceId, "u1");
        Assert.Equal(["DE"], permissions.Select(p => p.ObjectOperation));

        // The group's name comes from the directory, and its organisation and source come from the
        // request.
        await service.ImportGroup(new ImportGroupRequest(ServiceType.AdminConsole, Admin, "1") { IdentitySourceId = source.IdentitySourceId, GroupExternalId = "g4", PermissionsClaimValue = TestApp.AllPermissions });
        var imported = await app.Db().Set<Group>().SingleAsync(x => x.ExternalId == "g4");
        Assert.Equal(("Helpdesk", 1, source.IdentitySourceId), (imported.Name, imported.OrgId, imported.IdentitySourceId));

        // A role the group holds already, and a claim that does not reach groups.
        Assert.Equal("Group already assinged to user!",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.AssignRoleToGroup(Assign(g1.GroupId, deleters.RoleId)))).Message);
        // The same role request with the token-only claim fails authorization, even though Spare
        // is not yet held by g1.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.AssignRoleToGroup(Assign(g1.GroupId, spare.RoleId, TokensOnly)));
    }

    [Fact]
    public async Task OktaGroupsGivePermissionsAndImportNeedsTheGroupInScope()
    {
        using var app = new TestApp();
        await AddOrganisation(app);
        // The group ids og1 to og3 live only in the Okta state built here, and the user 00u1
        // belongs to og1 and og3.
        var okta = await app.Add(new OktaIdentitySource("Okta", 1, false, false, false, false, false));
        var id = okta.IdentitySourceId;
        var stub = app.Stub<OktaService>();
        stub.AddUser(id, "00u1", new OktaUserProfile { Login = "bob@okta.example" });
        stub.AddGroup(id, "og1", "Admins", "00u1");
        stub.AddGroup(id, "og2", "Sales");
        stub.AddGroup(id, "og3", "Helpdesk", "00u1");
        // The roles are saved through the groups' Roles lists rather than separately.
        await app.Add(GroupOf(id, "og1", "Admins", Role("Readers", "RD")), GroupOf(id, "og2", "Sales", Role("Deleters", "DE")));
        var service = app.Get<IGroupService>();
        ImportGroupRequest Import(string groupId, string claim) =>
            new(ServiceType.AdminConsole, Admin, "1") { IdentitySourceId = id, GroupExternalId = groupId, PermissionsClaimValue = claim };

        // Bob is in og1 and og3; og3 is not imported, so only og1's role counts.
        Assert.Equal(["RD"], (await service.GeneratePermissionListFromGroupMembership(id, "00u1")).Select(p => p.ObjectOperation));

        // A claim on one group of the directory imports that group only.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.ImportGroup(Import("og3", $"1/IDS~{id}:GRP~og2/0/IGR/GRP")));
        await service.ImportGroup(Import("og3", $"1/IDS~{id}:GRP~og3/0/IGR/GRP"));
        Assert.Equal("Helpdesk", (await app.Db().Set<Group>().SingleAsync(x => x.ExternalId == "og3")).Name);
        // og9 is not in the Okta state, so the import fails with this message even under the full
        // claim.
        Assert.Equal("Group not found in User Directory. Unable to proceed with import.",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.ImportGroup(Import("og9", TestApp.AllPermissions)))).Message);
    }

    // ---------------------------------------------------------------- J37 users

    [Fact]
    public async Task J37_Users()
    {
        using var app = new TestApp();
        await AddOrganisation(app);
        var service = app.Get<IUserService>();
        // Builds a creation request for organisation 1 with a derived lower-case email. A null
        // username produces a user with no login.
        CreateUserRequest Create(string firstName, string username, string claim = TestApp.AllPermissions) => new(ServiceType.AdminConsole, Admin, "1")
        {
            OrgId = 1, FirstName = firstName, LastName = "Jones", Email = $"{firstName.ToLower()}@mail.example", MobileNumber = "+4400",
            Username = username, RequestOriginDomainAndPathBase = "console.example", PermissionsClaimValue = claim,
        };

        // Alice gets a login and a mail with its reset link; Bob has no user name, so neither.
        var aliceId = await service.CreateUser(Create("Alice", "alice"));
        await service.CreateUser(Create("Bob", null));
        var login = await app.Db().Set<UserLogin>().SingleAsync();
        Assert.Equal((aliceId, "alice@acme.tokenservice.example"), (login.UserId, login.UserName));
        // Messages are recorded under key 1. Assert.Single shows that Bob, having no username,
        // caused no mail.
        var mail = Assert.Single(app.Stub<EmailService>().SentMessages[1]);
        Assert.Equal("alice@mail.example", Assert.Single(mail.ToAddresses).Address);
        // The reset link joins RequestOriginDomainAndPathBase with the login's PasswordResetToken.
        Assert.Contains($"https://console.example/Account/ResetPassword?token={login.PasswordResetToken}", mail.Content);
        var logins = app.Get<IUserAuthenticationService>();
        // Resetting with the emailed token sets a password that validates against the login name.
        await logins.ResetPassword(login.PasswordResetToken, "Alice-Pass1");
        Assert.True(await logins.ValidateUserPassword(login.UserName, "Alice-Pass1"));

        // Dave, who had no user name, is given one and gets his mail then; Alice is deleted.
        var dave = await app.Add(LocalUser("Dave"));
        // Adding a username during the edit creates Dave's login and sends his mail. The edit also
        // renames him and disables him.
        await service.EditUser(new UserEditRequest(ServiceType.AdminConsole, Admin, "1")
        {
            UserId = dave.UserId, FirstName = "David", LastName = "Jones", Email = "david@mail.example", Username = "dave",
            UserDisabled = true, RequestOriginDomainAndPathBase = "console.example", PermissionsClaimValue = TestApp.AllPermissions,
        });
        await service.DeleteUser(new UserDeletionRequest(ServiceType.AdminConsole, Admin, "1") { UserId = aliceId, PermissionsClaimValue = TestApp.AllPermissions });
        // After deletion Alice's password no longer validates against her old login name.
        Assert.False(await logins.ValidateUserPassword(login.UserName, "Alice-Pass1"));
        var db = app.Db();
        // Ordered by id, Bob keeps a null username, and Dave, now David, has the derived login
        // name.
        Assert.Equal([("Bob", null), ("David", "dave@acme.tokenservice.example")],
            (await db.Set<User>().OrderBy(x => x.UserId).ToListAsync()).Select(x => (x.FirstName, x.UserName)));
        var david = await db.Set<User>().SingleAsync(x => x.UserId == dave.UserId);
        Assert.Equal(("david@mail.example", "dave@acme.tokenservice.example", true), (david.Email, david.UserName, david.UserDisabled));
        var daveLogin = await db.Set<UserLogin>().SingleAsync(x => x.UserId == dave.UserId);
        // The last message under key 1 is David's, sent by the edit, and its token matches his new
        // login.
        mail = app.Stub<EmailService>().SentMessages[1].Last();
        Assert.Equal("david@mail.example", Assert.Single(mail.ToAddresses).Address);
        Assert.Contains($"token={daveLogin.PasswordResetToken}", mail.Content);

        // The creation is refused with the claim that reaches only token objects, before any user
        // is added.
        Assert.Equal("You are not authroized to create users",
            (await Assert.ThrowsAsync<AuthorizationException>(() => service.CreateUser(Create("Carol", "carol", TokensOnly)))).Message);
    }

    [Fact]
    public async Task UserEditAndDeleteRules()
    {
        using var app = new TestApp();
        await AddOrganisation(app);
        var admin = await app.Add(LocalUser("Admin", defaultUser: true));
        var service = app.Get<IUserService>();

        // Only an unknown user, a claim without the operation, and the organisation's default user are refused.
        Assert.Equal("User not found!", (await Assert.ThrowsAsync<ArgumentException>(() =>
            service.EditUser(new UserEditRequest(ServiceType.AdminConsole, Admin, "1") { UserId = 99, PermissionsClaimValue = TestApp.AllPermissions }))).Message);
        // This claim carries an operation that does not allow editing, so the edit is refused by
        // authorization.
        await Assert.ThrowsAsync<AuthorizationException>(() =>
            service.EditUser(new UserEditRequest(ServiceType.AdminConsole, Admin, "1") { UserId = admin.UserId, PermissionsClaimValue = "1/*~0/0/DE/USR" }));
        // A claim tied to another source id is refused for the default user's deletion by
        // authorization.
        await Assert.ThrowsAsync<AuthorizationException>(() =>
            service.DeleteUser(new UserDeletionRequest(ServiceType.AdminConsole, Admin, "1") { UserId = admin.UserId, PermissionsClaimValue = "1/IDS~5/0/*/*" }));
        // This claim passes authorization, since the expected exception is an ArgumentException,
        // so the refusal comes from the default-user rule.
        Assert.Equal("The default user cannot be deleted", (await Assert.ThrowsAsync<ArgumentException>(() =>
            service.DeleteUser(new UserDeletionRequest(ServiceType.AdminConsole, Admin, "1") { UserId = admin.UserId, PermissionsClaimValue = "1/IDS~-1/0/DE/USR" }))).Message);
        // After all four refusals the default user is still the only user.
        Assert.Equal(1, await app.Db().Set<User>().CountAsync());
    }

    [Fact]
    public async Task UserDeletionMonitorRemovesUsersGoneFromTheDirectory()
    {
        using var app = new TestApp();
        await AddOrganisation(app);
        var source = await app.Add(Azure());
        var tenant = app.Stub<AzureTenants>().For(source.IdentitySourceId);
        tenant.Users.Add(AzureUser("u1", "u1@contoso.example"));
        var tokens = await AddTokens(app, "T1", "T2");
        // old-user has an identity and old-assignee an assignment, and neither is in the tenant.
        // u1 has both and is in the tenant.
        await app.Add(DirectoryUser(source, "u1"), DirectoryUser(source, "old-user"), Assignment(source, "u1", tokens[0]), Assignment(source, "old-assignee", tokens[1]));
        var service = app.Get<IUserService>();
        var progress = new List<string>();
        service.OnTaskProgress += (_, e) => progress.Add(e.Message);
        IdentitySourceCreateUserSubscriptionRequest Create() => new(ServiceType.AdminConsole, Admin, "1")
        {
            IdentitySourceId = source.IdentitySourceId, ServerUrl = "https://notify.example", PermissionsClaimValue = TestApp.AllPermissions,
        };

        // Enabling the monitor first removes the records of users that the directory no longer has.
        await service.CreateUserDeletionSubscription(Create());
        // The created subscription watches "users" and notifies the URL given in the request.
        var first = Assert.Single(tenant.Subscriptions);
        Assert.Equal(("users", "https://notify.example"), (first.Resource, first.NotificationUrl));
        // The sweep at creation removed old-user's identity and old-assignee's assignment, and
        // kept u1's.
        Assert.Equal(["u1"], await app.Db().Set<UserIdentity>().Select(x => x.IdentityUUID).ToListAsync());
        Assert.Equal(["u1"], await app.Db().Set<TokenAssignment>().Select(x => x.IdentitySourceUserUuid).ToListAsync());
        // The last progress message confirms the monitor was enabled.
        Assert.Equal("User Deletion Monitor enabled", progress.Last());
        // A second creation for the same source is refused, and the subscription count stays at
        // one.
        Assert.Equal("A monitor already exists for this Directory",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.CreateUserDeletionSubscription(Create()))).Message);

        // A sync replaces the directory subscription after removing u1, now gone too; the stored
        // secret is that of the new subscription.
        tenant.Users.Clear();
        await service.SyncUsers(new IdentitySourceSyncUsersRequest(ServiceType.AdminConsole, Admin, "1")
        {
            IdentitySourceId = source.IdentitySourceId, ServerUrl = "https://notify2.example", PermissionsClaimValue = TestApp.AllPermissions,
        });
        // The tenant still holds a single subscription, but under a new id, so the old one was
        // replaced rather than kept.
        var second = Assert.Single(tenant.Subscriptions);
        Assert.NotEqual(first.Id, second.Id);
        Assert.Empty(await app.Db().Set<UserIdentity>().ToListAsync());
        Assert.Empty(await app.Db().Set<TokenAssignment>().ToListAsync());
        var stored = await app.Db().Set<IdentitySource>().Include(x => x.UserSubscription).SingleAsync();
        Assert.Equal(second.Id, stored.UserSubscription.SubscriptionIdentifier);
        // The stored hash is re-derived from the new subscription's ClientState and the stored
        // salt, with the same parameters as Secret.
        Assert.Equal(stored.UserSubscription.SubscriptionSecretHash,
            new Rfc2898DeriveBytes(second.ClientState, stored.UserSubscription.SubscriptionSecretSalt, 50, HashAlgorithmName.SHA512).GetBytes(32));

        // Disabling the monitor removes the subscription from the directory and from the source.
        var repository = app.Get<IAsyncRepository<IdentitySource>>();
        // The source is passed as loaded by the specification, which brings its UserSubscription
        // with it.
        await service.DeleteUserDeletionSubscription(await repository.FirstOrDefaultAsync(new IdentitySourceWithUserSubscriptionSpecification(source.IdentitySourceId)));
        Assert.Empty(tenant.Subscriptions);
        // The source's UserSubscription reads back as null.
        Assert.Null((await app.Db().Set<IdentitySource>().Include(x => x.UserSubscription).SingleAsync()).UserSubscription);
    }

    [Fact]
    public async Task UserDeletionMonitorIsOnlyForAzureDirectoriesAndPermittedClaims()
    {
        using var app = new TestApp();
        var organisation = await AddOrganisation(app);
        var local = await app.Add(new LocalIdentitySource("Local", organisation, false) { Organisation = null });
        var azure = await app.Add(Azure());
        var service = app.Get<IUserService>();
        IdentitySourceCreateUserSubscriptionRequest Create(int id, string claim) => new(ServiceType.AdminConsole, Admin, "1")
        {
            IdentitySourceId = id, ServerUrl = "https://notify.example", PermissionsClaimValue = claim,
        };

        // An unknown source id fails with "Directory not found" even under the full claim.
        Assert.Equal("Directory not found", (await Assert.ThrowsAsync<ArgumentException>(() => service.CreateUserDeletionSubscription(Create(99, TestApp.AllPermissions)))).Message);
        // A claim tied to the local source cannot create a monitor on the Azure source.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.CreateUserDeletionSubscription(Create(azure.IdentitySourceId, $"1/IDS~{local.IdentitySourceId}/0/*/*")));
        // With the full claim, the local source is refused as not supported.
        await Assert.ThrowsAsync<NotSupportedException>(() => service.CreateUserDeletionSubscription(Create(local.IdentitySourceId, TestApp.AllPermissions)));
        // Deleting a monitor that was never created is refused.
        Assert.Equal("A subscription does not exist for this Directory",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.DeleteUserDeletionSubscription(azure))).Message);
        // None of the refused calls left a subscription in the tenant.
        Assert.Empty(app.Stub<AzureTenants>().For(azure.IdentitySourceId).Subscriptions);
    }

    // ---------------------------------------------------------------- J35 user lookup

    private sealed record Directories(int ApplicationId, AzureAdIdentitySource Azure, OktaIdentitySource Okta, SalesForceIdentitySource SalesForce);

    /// <summary>
    /// An application on contoso.example (Entra), okta.example (Okta) and sf.example (Salesforce),
    /// each directory holding one user; other.example belongs to no application.
    /// </summary>
    private static async Task<Directories> AddDirectories(TestApp app)
    {
        // Every domain belongs to organisation 1 and is unsaved until the application and sources
        // are added.
        Domain Domain(string fqdn) => new() { OrgId = 1, FQDN = fqdn };
        Domain contoso = Domain("contoso.example"), okta = Domain(" Okta.example"), sf = Domain("sf.example"), other = Domain("other.example");
        // The application holds three domains. other.example belongs only to the Azure source,
        // which is why users on it are not found through the application.
        var application = new Application { OrgId = 1, ApplicationName = "Portal", Description = "", Message = "", Domains = [contoso, okta, sf] };
        var azure = Azure("tenant-1", contoso, other);
        var oktaSource = new OktaIdentitySource("Okta", 1, false, false, false, true, false) { Domains = [okta] };
        var salesForce = new SalesForceIdentitySource("SF", 1, false, false, false, false, false) { Domains = [sf] };
        // The application and all three sources are saved together, so their ids are set before
        // the directory entries below use them.
        await app.Add(application, azure, oktaSource, salesForce);

        var tenant = app.Stub<AzureTenants>().For(azure.IdentitySourceId);
        tenant.Users.Add(AzureUser("u1", "alice@contoso.example"));
        // The account name attribute lets a bare "alice", which has no domain, resolve to u1.
        tenant.UserAttributes["u1"] = new() { ["onPremisesSamAccountName"] = "alice" };
        app.Stub<OktaService>().AddUser(oktaSource.IdentitySourceId, "00u1", new OktaUserProfile { Login = "bob@okta.example", FirstName = "Bob", LastName = "Brown", Email = "bob@mail.example" });
        // The Salesforce user has no first name, which J35 sees as "NO DATA" in both FirstName and
        // DisplayName.
        app.Stub<SalesForceService>().AddUser(salesForce.IdentitySourceId, new SalesForceUser { Id = "005x", Username = "carol@sf.example", LastName = "Cole", Email = "carol@mail.example" });
        return new Directories(application.ApplicationId, azure, oktaSource, salesForce);
    }

    [Fact]
    public async Task J35_UserLookup()
    {
        using var app = new TestApp();
        await AddOrganisation(app);
        var d = await AddDirectories(app);
        var service = app.Get<IUserLookupService>();

        // Each name is looked up in the directories of its domain.
        var alice = await service.UserLookup(d.ApplicationId, "Alice@CONTOSO.example", []);
        var bob = await service.UserLookup(d.ApplicationId, "bob@okta.example", []);
        var carol = await service.UserLookup(d.ApplicationId, "carol@sf.example", []);
        Assert.Equal(("u1", "alice@contoso.example", IdentitySourceType.Entra, d.Azure.IdentitySourceId), (alice.Uuid, alice.Upn, alice.IdentitySourceType, alice.IdentitySourceId));
        Assert.Equal(("00u1", "bob@okta.example", IdentitySourceType.Okta, d.Okta.IdentitySourceId, "bob@mail.example", "Brown", "Bob Brown"), (bob.Uuid, bob.Upn, bob.IdentitySourceType, bob.IdentitySourceId, bob.Email, bob.LastName, bob.DisplayName));
        // Carol's OrgId is 1, from her source, and her display name puts "NO DATA" before the last
        // name.
        Assert.Equal(("005x", IdentitySourceType.SalesForce, 1, "NO DATA", "Cole", "NO DATA Cole"), (carol.Uuid, carol.IdentitySourceType, carol.OrgId, carol.FirstName, carol.LastName, carol.DisplayName));

        // A name without a domain is an on-premises account name of an Entra directory.
        Assert.Equal("u1", (await service.UserLookup(d.ApplicationId, "alice", [])).Uuid);

        // EAM: the user of the tenant, if the domain of the UPN is one of the application's.
        var eam = await service.EamUserLookup(d.ApplicationId, 1, "TENANT-1", "u1");
        Assert.Equal(("alice@contoso.example", "Alice Smith", "Alice", IdentitySourceType.Entra), (eam.Upn, eam.DisplayName, eam.FirstName, eam.IdentitySourceType));

        // Admin console: the local user, as a user of the organisation's local directory.
        var organisation = await app.Db().Set<Organisation>().SingleAsync();
        var local = await app.Add(new LocalIdentitySource("Local", organisation, false) { Organisation = null });
        var user = await app.Add(new User("Dave", "Doe", "dave@mail.example", null, 1, false, false, false, "dave@acme.tokenservice.example"));
        // The lookup takes the user id as a string and returns it as the Uuid, attributing the
        // user to the organisation's local source.
        var admin = await service.AdminConsoleUserLookup(user.UserId.ToString());
        Assert.Equal((user.UserId.ToString(), "dave@acme.tokenservice.example", "Dave Doe", local.IdentitySourceId, IdentitySourceType.Local),
            (admin.Uuid, admin.Upn, admin.DisplayName, admin.IdentitySourceId, admin.IdentitySourceType));

        // Names that no directory of the application holds.
        Assert.Null(await service.UserLookup(d.ApplicationId, "alice@other.example", []));
        Assert.Null(await service.UserLookup(d.ApplicationId, "nobody@contoso.example", []));
        // An unknown tenant id returns null, even for an existing user id.
        Assert.Null(await service.EamUserLookup(d.ApplicationId, 1, "tenant-2", "u1"));
        Assert.Null(await service.AdminConsoleUserLookup("99"));
    }

    [Fact]
    public async Task EamLookupNeedsTheUsersDomainInTheApplication()
    {
        using var app = new TestApp();
        await AddOrganisation(app);
        var d = await AddDirectories(app);
        // u2 is on a domain the Azure source holds but the application does not.
        app.Stub<AzureTenants>().For(d.Azure.IdentitySourceId).Users.Add(AzureUser("u2", "erin@other.example"));
        var service = app.Get<IUserLookupService>();

        // Null because the UPN's domain is outside the application, although the user exists in
        // the tenant.
        Assert.Null(await service.EamUserLookup(d.ApplicationId, 1, "tenant-1", "u2"));
        // Null for a user id the tenant does not hold.
        Assert.Null(await service.EamUserLookup(d.ApplicationId, 1, "tenant-1", "unknown"));
    }

    // ---------------------------------------------------------------- J36 user roles

    [Fact]
    public async Task J36_UserRoles()
    {
        using var app = new TestApp();
        await AddOrganisation(app);
        var d = await AddDirectories(app);
        // Both roles carry no permissions; only their names and ids matter to the assertions.
        Role first = Role("First"), second = Role("Second");
        await app.Add(first, second);
        // Carol is saved before any directory user, so she has the lowest user id and comes first
        // in Holders.
        var carol = await app.Add(LocalUser("Carol"));
        var service = app.Get<IUserRoleService>();
        const string claim = TestApp.AllPermissions;

        // Alice (Entra, by UPN) and Bob (Okta, by UUID) are made users from their directories;
        // Carol is a local user.
        await service.AssignRoleToUserByUpn(new(ServiceType.AdminConsole, Admin, "1") { IdentitySourceId = d.Azure.IdentitySourceId, Upn = "alice@contoso.example", RoleId = first.RoleId, PermissionsClaimValue = claim });
        // The upper-case UPN resolves to the same user as the first call, so Alice ends up with
        // two roles on a single user row.
        await service.AssignRoleToUserByUpn(new(ServiceType.AdminConsole, Admin, "1") { IdentitySourceId = d.Azure.IdentitySourceId, Upn = "ALICE@contoso.example", RoleId = second.RoleId, PermissionsClaimValue = claim });
        await service.AssignRoleToUserByUuid(new(ServiceType.AdminConsole, Admin, "1") { IdentitySourceId = d.Okta.IdentitySourceId, Uuid = "00u1", RoleId = first.RoleId, PermissionsClaimValue = claim });
        await service.AssignRoleToUserByUserId(new(ServiceType.AdminConsole, Admin, "1") { OrgId = 1, UserId = carol.UserId, RoleId = second.RoleId, PermissionsClaimValue = claim });

        // One tuple is made per held role, ordered by user id and then role id. The identity UUID
        // is null for a user with no identities, as for Carol.
        async Task<List<(string, string, string)>> Holders() =>
            (await app.Db().Set<User>().Include(x => x.Roles).Include(x => x.UserIdentities).OrderBy(x => x.UserId).ToListAsync())
            .SelectMany(u => u.Roles.OrderBy(r => r.RoleId).Select(r => (u.FirstName, u.UserIdentities.FirstOrDefault()?.IdentityUUID, r.Name))).ToList();
        Assert.Equal([("Carol", null, "Second"), ("Alice", "u1", "First"), ("Alice", "u1", "Second"), ("Bob", "00u1", "First")], await Holders());
        var alice = await app.Db().Set<User>().SingleAsync(x => x.FirstName == "Alice");
        var bob = await app.Db().Set<User>().SingleAsync(x => x.FirstName == "Bob");
        // Alice's display name comes from the tenant, while Bob's stays null even though his Okta
        // profile has both names.
        Assert.Equal(("Alice Smith", "alice@contoso.example", null, "bob@okta.example"), (alice.DisplayName, alice.Upn, bob.DisplayName, bob.Upn));

        await service.UnassignRoleFromUserByUpn(new(ServiceType.AdminConsole, Admin, "1") { IdentitySourceId = d.Azure.IdentitySourceId, Upn = "alice@contoso.example", RoleId = first.RoleId, PermissionsClaimValue = claim });
        await service.UnassignRoleFromUserByUuid(new(ServiceType.AdminConsole, Admin, "1") { IdentitySourceId = d.Okta.IdentitySourceId, Uuid = "00u1", RoleId = first.RoleId, PermissionsClaimValue = claim });
        await service.UnassignRoleFromUserByUserId(new(ServiceType.AdminConsole, Admin, "1") { OrgId = 1, UserId = carol.UserId, RoleId = second.RoleId, PermissionsClaimValue = claim });
        // Each user loses one role through its own route. Only Alice's Second role is left.
        Assert.Equal([("Alice", "u1", "Second")], await Holders());

        // Assigning Second to Alice again is refused as a duplicate.
        Assert.Equal("Role already assinged to user!", (await Assert.ThrowsAsync<ArgumentException>(() => service.AssignRoleToUserByUpn(
            new(ServiceType.AdminConsole, Admin, "1") { IdentitySourceId = d.Azure.IdentitySourceId, Upn = "alice@contoso.example", RoleId = second.RoleId, PermissionsClaimValue = claim }))).Message);
    }

    [Fact]
    public async Task UserRolesAreRefusedForTheDefaultUserUnknownOktaUsersAndNarrowClaims()
    {
        using var app = new TestApp();
        await AddOrganisation(app);
        var d = await AddDirectories(app);
        var role = await app.Add(Role("First"));
        var admin = await app.Add(LocalUser("Admin", defaultUser: true));
        var service = app.Get<IUserRoleService>();

        // The default user is refused by a rule, not by the claim, which is the full one.
        Assert.Equal("Assigning role to default user is not allowed!", (await Assert.ThrowsAsync<ArgumentException>(() => service.AssignRoleToUserByUserId(
            new(ServiceType.AdminConsole, Admin, "1") { OrgId = 1, UserId = admin.UserId, RoleId = role.RoleId, PermissionsClaimValue = TestApp.AllPermissions }))).Message);
        // Assigning by an Okta UUID first checks the user exists there; 00u9 does not.
        Assert.Equal("User not found in Okta", (await Assert.ThrowsAsync<ArgumentException>(() => service.AssignRoleToUserByUuid(
            new(ServiceType.AdminConsole, Admin, "1") { IdentitySourceId = d.Okta.IdentitySourceId, Uuid = "00u9", RoleId = role.RoleId, PermissionsClaimValue = TestApp.AllPermissions }))).Message);

        // A claim scoped to one directory does not reach users, even of that directory.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.AssignRoleToUserByUpn(
            new(ServiceType.AdminConsole, Admin, "1") { IdentitySourceId = d.Azure.IdentitySourceId, Upn = "alice@contoso.example", RoleId = role.RoleId, PermissionsClaimValue = $"1/IDS~{d.Azure.IdentitySourceId}/0/*/*" }));
        // A claim limited to a user-role operation under its own scope is also refused by
        // authorization.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.AssignRoleToUserByUuid(
            new(ServiceType.AdminConsole, Admin, "1") { IdentitySourceId = d.Okta.IdentitySourceId, Uuid = "00u1", RoleId = role.RoleId, PermissionsClaimValue = "1/IDS~0/0/URO/USR" }));
        // None of the refused calls created an identity. The Okta and Azure users were never
        // turned into local users.
        Assert.Empty(await app.Db().Set<UserIdentity>().ToListAsync());
    }
}
