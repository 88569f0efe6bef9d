/*
 * Runs xUnit tests against the administration services: activity logs, agents, token policies,
 * domains, identity sources, licences, organisations, service providers and web workflow UI
 * designs. Each test builds its own TestApp in a using block, seeds rows with the private helpers
 * below, resolves one service through app.Get, calls it, and then reads the outcome back through
 * app.Db(). Seeding starts with the organisation, since every later row carries its OrgId.
 * Requests carry a permission claim: TestApp.AllPermissions lets a call through, and the other
 * claim strings show which check refuses a call and in what order the checks run.
 */
using ApplicationCore.Entities;
using ApplicationCore.Entities.Email;
using ApplicationCore.Enums;
using ApplicationCore.Exceptions;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ServiceProvider = ApplicationCore.Entities.ServiceProvider;
using Xunit;

namespace ApplicationCore.Tests;

/// <summary>
/// Holds no state beyond one constant, and each test disposes its own TestApp, so nothing carries
/// over from one test to the next.
/// </summary>
public class AdministrationTests
{
    /// <summary>
    /// The same value goes into the constructor of every request built here. No assertion reads it
    /// back.
    /// </summary>
    private const string Admin = "Admin";

    /// <summary>
    /// An organisation (1, subdomain "acme", unless given) with activity logging as given; only
    /// organisation 1 may manage other authentication methods.
    /// </summary>
    private static Task<Organisation> AddOrganisation(TestApp app, bool logEnabled = true, int retentionDays = 30, int orgId = 1, string subdomain = "acme") =>
        app.Add(new Organisation($"Org {orgId}", 100 + orgId, false, orgId == 1, null, null, false, false, "uc", "cac", subdomain, true)
        {
            OrgId = orgId,
            ActivityLogEnabled = logEnabled,
            ActivityLogRetentionDays = retentionDays,
        });

    /// <summary>
    /// Adds the source as IdentitySource, the type argument of Add. Callers use only its
    /// IdentitySourceId.
    /// </summary>
    private static Task<IdentitySource> AddLocalSource(TestApp app, Organisation organisation) =>
        app.Add<IdentitySource>(new LocalIdentitySource("Local", organisation, true) { Organisation = null });

    /// <summary>
    /// A service of a scope of its own, as a new request would have it.
    /// </summary>
    private static T InNewScope<T>(TestApp app) where T : notnull =>
        app.App.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Tokens of the given product type in a store of the organisation, with their product and condition.
    /// </summary>
    private static async Task<List<Token>> AddTokens(TestApp app, int orgId, int count, TokenProductType type = TokenProductType.OathOtpToken)
    {
        // RfidToken gives an RFID product. Any other type, not only OathOtpToken, gives an OATH
        // product, and the tokens built below follow the same two-way choice.
        TokenProduct product = type == TokenProductType.RfidToken ? new RfidTokenProduct() : new OathOtpTokenProduct();
        // The display name is the enum name, for example "RfidToken".
        product.DisplayName = type.ToString();
        // Each call makes a new store, so two calls for the same organisation put their tokens in
        // two stores.
        var store = new TokenStore { OrgId = orgId };
        var condition = new TokenCondition { Name = "New", CanBeAssigned = true };
        // The product, store and condition are added before the tokens are built, because the
        // token constructors take their generated ids.
        await app.Add(product, store, condition);
        // The serial joins a prefix, the organisation, the index and the product id. Index 1 of an
        // OATH batch for organisation 1 with product id 4 gives "S1-1-4". Because the product id
        // is part of the serial, two batches for one organisation get distinct serials.
        var tokens = Enumerable.Range(0, count).Select(i => type == TokenProductType.RfidToken
            ? (Token)new RfidToken(product.TokenProductId, store.TokenStoreId, $"R{orgId}-{i}-{product.TokenProductId}", [1], orgId, condition.TokenConditionId)
            : new OathOtpToken(product.TokenProductId, store.TokenStoreId, $"S{orgId}-{i}-{product.TokenProductId}", [1], 0, orgId, false, condition.TokenConditionId, null)).ToList();
        // With a count of zero, tokens[0] would throw, so nothing is added and an empty list is
        // returned.
        if (count > 0)
        {
            // app.Add takes one entity first and the rest as an object array, so the list is split
            // into its head and its tail.
            await app.Add(tokens[0], tokens.Skip(1).ToArray<object>());
        }
        // Callers read TokenId from these entities after the add, for example to build a
        // TokenAssignment.
        return tokens;
    }

    /// <summary>
    /// All applications belong to organisation 1. At least one name is needed, because
    /// applications[0] is read with no guard.
    /// </summary>
    private static async Task<int[]> AddApplications(TestApp app, params string[] names)
    {
        // Description and Message are given as empty strings rather than left unset.
        var applications = names.Select(x => new Application { OrgId = 1, ApplicationName = x, Description = "", Message = "" }).ToArray();
        // Adds the first application and passes the others as the object array that app.Add takes.
        await app.Add(applications[0], applications.Skip(1).ToArray<object>());
        // Ids come back in the order of the names, so appIds[0] is the first name given.
        return applications.Select(x => x.ApplicationId).ToArray();
    }

    // ---------------------------------------------------------------- J05 activity log

    [Fact]
    public async Task J05_ActivityLog()
    {
        // The activity-log tests that follow use organisation 1 alone, except the one that
        // compares retention across three organisations.
        using var app = new TestApp();
        var organisation = await AddOrganisation(app, retentionDays: 30);
        // This entry is seeded directly and is dated 40 days ago, which is past the 30-day
        // retention set just above.
        await app.Add(new ActivityLog { OrgId = 1, DateTime = DateTime.UtcNow.AddDays(-40), Actor = "old", Target = "t", ActivityDescription = "d" });
        var service = app.Get<IActivityLogService>();

        // Organisation 1 has logging on, so this call and the next each store one entry.
        await service.Log(1, "alice", "bob", 0, ServiceType.AdminConsole, "Token assigned", ErrorType.Success, ActivityType.AssignToken);
        await service.Log(1, "carol", "dave", 0, ServiceType.UserConsole, "Token unassigned", ErrorType.Success, ActivityType.UnassignToken);
        // The pruning pass looks at every organisation: here it removes the 40-day-old row and
        // keeps the two new ones.
        await service.ProcessActivitiyLogsForAllOrganisations();

        // The 40-day-old entry is past the 30 days of retention; the two new ones stay.
        var logs = await app.Db().Set<ActivityLog>().OrderBy(x => x.ActivityLogId).ToListAsync();
        // Ordering by ActivityLogId gives insertion order, so the actors appear in the order they
        // were logged.
        Assert.Equal(["alice", "carol"], logs.Select(x => x.Actor));
        // ActivityId holds the ActivityType that was passed to Log.
        Assert.Equal([ActivityType.AssignToken, ActivityType.UnassignToken], logs.Select(x => x.ActivityId));
        Assert.Equal(["bob", "dave"], logs.Select(x => x.Target));

        // Disabling the log takes effect at once: an entry logged after it is dropped.
        await service.UpdateOrganisationEnabledFlagAndRetentionDays(organisation, false, 10);
        // Checked on the entity that was passed in, not on a re-read row: the update changes that
        // object in place.
        Assert.Equal((false, 10), (organisation.ActivityLogEnabled, organisation.ActivityLogRetentionDays));
        // The flag on the in-memory organisation is now false, so this entry is not stored.
        await service.Log(1, "eve", "x", 0, ServiceType.AdminConsole, "ignored", ErrorType.Success, ActivityType.AssignToken);
        // Only the two entries that survived the pruning remain.
        Assert.Equal(2, await app.Db().Set<ActivityLog>().CountAsync());
    }

    [Fact]
    public async Task ActivityLogRetentionIsPerOrganisation()
    {
        // Three organisations, each with its own retention rule, are pruned in a single pass.
        using var app = new TestApp();
        await AddOrganisation(app, retentionDays: 30);
        // Logging off: nothing is kept. Retention above the unlicensed maximum (999) is cut to it.
        await AddOrganisation(app, logEnabled: false, orgId: 2, subdomain: "two");
        // 5000 days is above the 999-day maximum, so the pruning pass cuts it down to 999.
        await AddOrganisation(app, retentionDays: 5000, orgId: 3, subdomain: "three");
        // Each pair is an organisation and an age in days. Organisation 1 keeps 10 and drops 40.
        // Organisation 2 has logging off and drops its 1-day entry. Organisation 3, cut to 999,
        // keeps 998 and drops 1000.
        foreach (var (orgId, days) in new[] { (1, 10), (1, 40), (2, 1), (3, 998), (3, 1000) })
        {
            // The actor is written as "org/days", so the assertion below names the rows that
            // survive.
            await app.Add(new ActivityLog { OrgId = orgId, DateTime = DateTime.UtcNow.AddDays(-days), Actor = $"{orgId}/{days}", Target = "t", ActivityDescription = "d" });
        }

        await app.Get<IActivityLogService>().ProcessActivitiyLogsForAllOrganisations();

        // Only "1/10" and "3/998" remain, in insertion order.
        Assert.Equal(["1/10", "3/998"], await app.Db().Set<ActivityLog>().OrderBy(x => x.ActivityLogId).Select(x => x.Actor).ToListAsync());
        // The cut value is written back to organisation 3's stored row, not just used for this one
        // pass.
        Assert.Equal(999, (await app.Db().Set<Organisation>().FindAsync(3))!.ActivityLogRetentionDays);
    }

    [Fact]
    public async Task ActivityLogSettingsAreBoundByTheLicenceAndTheOrganisation()
    {
        using var app = new TestApp();
        // Logging starts off, so the Log call below has nothing to store.
        var organisation = await AddOrganisation(app, logEnabled: false);
        var service = app.Get<IActivityLogService>();

        // Retention of -1 is refused before any change is made.
        var negative = await Assert.ThrowsAsync<ArgumentException>(() => service.UpdateOrganisationEnabledFlagAndRetentionDays(organisation, true, -1));
        Assert.Equal("Activity Log Retention days cannot be negative!", negative.Message);
        // 1000 is one day over the licence maximum of 999, so it is refused.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => service.UpdateOrganisationEnabledFlagAndRetentionDays(organisation, true, 1000));
        Assert.Equal("Activity Log Retention days cannot exceed maximum (999) allowed by license.", error.Message);
        // Logging is still off after the two refused updates, so no row is written.
        await service.Log(1, "alice", "bob", 0, ServiceType.AdminConsole, "d", ErrorType.Success, ActivityType.AssignToken);
        Assert.Equal(0, await app.Db().Set<ActivityLog>().CountAsync());

        // The flag is changed on the given entity only: the caller saves it.
        await service.UpdateOrganisationEnabledFlagAndRetentionDays(organisation, true, 999);
        // The entity in memory now has logging on, but the stored row does not, because the
        // service does not save the change.
        Assert.False((await app.Db().Set<Organisation>().FindAsync(1))!.ActivityLogEnabled);

        // An unknown organisation has no flag to read.
        await Assert.ThrowsAsync<NullReferenceException>(() => service.Log(99, "a", "b", 0, ServiceType.AdminConsole, "d", ErrorType.Success, ActivityType.AssignToken));
    }

    // ---------------------------------------------------------------- J06 agents

    [Fact]
    public async Task J06_Agents()
    {
        // Two agents of different types are created for organisation 1, and both are then checked
        // against the stored rows.
        using var app = new TestApp();
        await AddOrganisation(app);
        var service = app.Get<IAgentService>();

        // CreateAgent returns both the generated client id and the secret. Only this return value
        // holds the secret; the tests read it from here.
        var nps = await service.CreateAgent(1, "NPS 1", AgentType.NpsExtension);
        var provisioning = await service.CreateAgent(1, "Provisioning", AgentType.SafeIdProvisioningService);

        var agents = await app.Db().Set<Agent>().OrderBy(x => x.AgentId).ToListAsync();
        // Rows in AgentId order match the creation order.
        Assert.Equal([nps.OAuth2ClientId, provisioning.OAuth2ClientId], agents.Select(x => x.OAuth2ClientId));
        // The stored subtype follows the AgentType that was passed to CreateAgent.
        Assert.IsType<NpsExtensionAgent>(agents[0]);
        Assert.IsType<SafeIdProvisioningServiceAgent>(agents[1]);
        // Each generated secret is 40 characters long.
        Assert.Equal(40, nps.ClientSecret.Length);

        var authorised = await service.AuthoriseAgent(nps.OAuth2ClientId, nps.ClientSecret);
        Assert.True(authorised.IsAuthorized);
        // The claim gives the agent's organisation id as a string.
        Assert.Equal("1", authorised.Claims["orgId"]);
        // A secret that belongs to another agent does not authorise this client.
        Assert.False((await service.AuthoriseAgent(nps.OAuth2ClientId, provisioning.ClientSecret)).IsAuthorized);

        await service.SetAgentEncryptionKey(nps.OAuth2ClientId, [1, 2, 3]);
        // The key is read back through the service, and then from the stored row on the next line.
        Assert.Equal([1, 2, 3], await service.GetAgentEncryptionKey(nps.OAuth2ClientId));
        Assert.Equal([1, 2, 3], (await app.Db().Set<Agent>().SingleAsync(x => x.AgentId == agents[0].AgentId)).EncryptionKey);

        // An unknown client id throws here, whereas AuthoriseAgent just reports that it is not
        // authorised.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => service.SetAgentEncryptionKey("unknown", [1]));
        Assert.Equal("Client not found!", error.Message);
    }

    [Fact]
    public async Task AgentAuthorisationMatchesClientIdCaseInsensitivelyAndRefusesUnknownClients()
    {
        using var app = new TestApp();
        await AddOrganisation(app);
        var service = app.Get<IAgentService>();
        var agent = await service.CreateAgent(1, "NPS", AgentType.NpsExtension);

        // The client id is padded with spaces and upper-cased, and it still matches, so the lookup
        // trims the id and ignores case.
        Assert.True((await service.AuthoriseAgent(" " + agent.OAuth2ClientId.ToUpperInvariant() + " ", agent.ClientSecret)).IsAuthorized);
        // A GUID that no agent holds gives a result that is not authorised, not an exception.
        Assert.False((await service.AuthoriseAgent(Guid.NewGuid().ToString(), agent.ClientSecret)).IsAuthorized);
    }

    [Fact]
    public async Task AgentEncryptionKeyNeedsAKeyAndAKnownClient()
    {
        using var app = new TestApp();
        await AddOrganisation(app);
        var service = app.Get<IAgentService>();
        var agent = await service.CreateAgent(1, "NPS", AgentType.NpsExtension);

        // An agent with no key set yet gives a different message from an unknown client, as the
        // next line shows.
        Assert.Equal("Client configuration incomplete!", (await Assert.ThrowsAsync<ArgumentException>(() => service.GetAgentEncryptionKey(agent.OAuth2ClientId))).Message);
        Assert.Equal("Client not found!", (await Assert.ThrowsAsync<ArgumentException>(() => service.GetAgentEncryptionKey("unknown"))).Message);

        // A new key replaces the one already read (and cached).
        await service.SetAgentEncryptionKey(agent.OAuth2ClientId, [1]);
        // The first read fills the cache that the second SetAgentEncryptionKey has to replace.
        Assert.Equal([1], await service.GetAgentEncryptionKey(agent.OAuth2ClientId));
        await service.SetAgentEncryptionKey(agent.OAuth2ClientId, [2]);
        Assert.Equal([2], await service.GetAgentEncryptionKey(agent.OAuth2ClientId));
    }

    [Fact]
    public async Task AgentServiceProviderAssignment()
    {
        using var app = new TestApp();
        await AddOrganisation(app);
        var appId = (await AddApplications(app, "App"))[0];
        var service = app.Get<IAgentService>();
        await service.CreateAgent(1, "NPS", AgentType.NpsExtension);
        await service.CreateAgent(1, "Provisioning", AgentType.SafeIdProvisioningService);
        var agents = await app.Db().Set<Agent>().OrderBy(x => x.AgentId).Select(x => x.AgentId).ToListAsync();
        // Service providers are added straight to the store here, so no permission check runs
        // while they are set up.
        var npsClient = await app.Add<ServiceProvider>(new NpsExtensionClientServiceProvider(1, "g1", "NPS client", appId, ""));
        var eam = await app.Add<ServiceProvider>(new EamServiceProvider(1, "g2", "EAM", appId, ""));

        // Returns null on success and the error message otherwise. The claim defaults to full
        // permission.
        async Task<string> Assign(int agentId, int serviceProviderId, string claim = TestApp.AllPermissions)
        {
            var result = await service.AssignServiceProviderResult(new AssignAgentServiceProviderRequest(ServiceType.AdminConsole, Admin, "1")
            {
                AgentId = agentId, ServiceProviderId = serviceProviderId, PermissionsClaimValue = claim,
            });
            // Returns null on success and the error message otherwise.
            return result.Success ? null : result.ErrorMessage;
        }

        // The first pairing of the NPS agent with the NPS client provider succeeds.
        Assert.Null(await Assign(agents[0], npsClient.ServiceProviderId));
        // The success leaves exactly one link row, with the agent and provider ids checked on the
        // next line.
        var link = await app.Db().Set<ServiceProviderAgent>().SingleAsync();
        Assert.Equal((agents[0], npsClient.ServiceProviderId), (link.AgentId, link.ServiceProviderId));

        // The same pairing again is not checked for and fails in the store.
        Assert.Equal("An unexpected error occured whilst trying to assign the application to the agent", await Assign(agents[0], npsClient.ServiceProviderId));
        // A provisioning agent refuses any provider, whatever its type.
        Assert.Equal("Service providers cannot be assigned to a SafeID Provisioning Service Agent", await Assign(agents[1], npsClient.ServiceProviderId));
        // An NPS Extension agent accepts only NPS client providers, so the EAM provider is
        // refused.
        Assert.Equal("Only NPS Client Service Providers can be assigned to an NPS Extension agent", await Assign(agents[0], eam.ServiceProviderId));
        // An unknown agent id and an unknown provider id each give their own message.
        Assert.Equal("Assignment Failed! Agent does not exist!", await Assign(999, npsClient.ServiceProviderId));
        Assert.Equal("Assignment Failed! Service provider does not exist", await Assign(agents[0], 999));
        // A claim that lacks the needed permission is reported as a failed result here, not
        // thrown.
        Assert.Equal("Assignment Failed! You do not have the required permission(s) to assign this service provider to this agent",
            await Assign(agents[0], npsClient.ServiceProviderId, "1/*~0/0/AAG/SP"));
        // Of all the tries, only the first success left a link row.
        Assert.Equal(1, await app.Db().Set<ServiceProviderAgent>().CountAsync());
    }

    // ---------------------------------------------------------------- J13 device fingerprint token policy

    private static DeviceFingerprintTokenPolicyCreateRequest DeviceFingerprintCreate(string name, int? identitySourceId, string claim = TestApp.AllPermissions) =>
        new(ServiceType.AdminConsole, Admin, "1")
        {
            OrgId = 1, Name = name, Description = name + " description", PolicyStatus = PolicyStatus.Enabled, PinRequired = true,
            SelfRegistrationAllowed = true, ActivationRequired = false, IdentitySourceId = identitySourceId, PermissionsClaimValue = claim,
        };

    /// <summary>
    /// Two device fingerprint policies are created, one for all sources and one for the local
    /// source, then the first is updated.
    /// </summary>
    [Fact]
    public async Task J13_DeviceFingerprintTokenPolicy()
    {
        using var app = new TestApp();
        var organisation = await AddOrganisation(app);
        var source = await AddLocalSource(app, organisation);
        var service = app.Get<IDeviceFingerprintTokenPolicyService>();

        // A null IdentitySourceId makes the policy cover all identity sources.
        await service.CreateDeviceFingerprintTokenPolicy(DeviceFingerprintCreate("All", null));
        await service.CreateDeviceFingerprintTokenPolicy(DeviceFingerprintCreate("Local", source.IdentitySourceId));
        var policies = await app.Db().Set<DeviceFingerprintTokenPolicy>().OrderBy(x => x.PolicyId).ToListAsync();
        Assert.Equal(["All", "Local"], policies.Select(x => x.Name));
        Assert.Equal([null, source.IdentitySourceId], policies.Select(x => x.IdentitySourceId));
        // Every field that the request builder set on creation is stored on both policies.
        Assert.All(policies, x => Assert.True(x.PinRequired && x.SelfRegistrationAllowed && !x.ActivationRequired));

        // Every field changes on this update except the identity source, which stays null.
        await service.UpdateDeviceFingerprintTokenPolicy(new DeviceFingerprintTokenPolicyUpdateRequest(ServiceType.AdminConsole, Admin, "1")
        {
            PolicyId = policies[0].PolicyId, Name = "Renamed", Description = "new", PolicyStatus = PolicyStatus.Disabled, PinRequired = false,
            SelfRegistrationAllowed = false, ActivationRequired = true, IdentitySourceId = null, PermissionsClaimValue = TestApp.AllPermissions,
        });
        // The row is re-read so the assertion sees what was saved, not the tracked object.
        var updated = await app.Db().Set<DeviceFingerprintTokenPolicy>().SingleAsync(x => x.PolicyId == policies[0].PolicyId);
        Assert.Equal(("Renamed", "new", PolicyStatus.Disabled, false, false, true),
            (updated.Name, updated.Description, updated.Status, updated.PinRequired, updated.SelfRegistrationAllowed, updated.ActivationRequired));

        // A second policy for all identity sources.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => service.CreateDeviceFingerprintTokenPolicy(DeviceFingerprintCreate("Again", null)));
        // The message names the existing policy by its current name, "Renamed", so the check reads
        // the stored row after the update.
        Assert.Equal("A policy, Renamed, with the identity source set to all identity sources already exists", error.Message);
    }

    [Fact]
    public async Task DeviceFingerprintTokenPolicyUpdateChecksPolicyPermissionAndIdentitySource()
    {
        // Each refused update below is checked against the two policies created at the start.
        using var app = new TestApp();
        var organisation = await AddOrganisation(app);
        var source = await AddLocalSource(app, organisation);
        var service = app.Get<IDeviceFingerprintTokenPolicyService>();
        await service.CreateDeviceFingerprintTokenPolicy(DeviceFingerprintCreate("All", null));
        await service.CreateDeviceFingerprintTokenPolicy(DeviceFingerprintCreate("Local", source.IdentitySourceId));
        var ids = await app.Db().Set<DeviceFingerprintTokenPolicy>().OrderBy(x => x.PolicyId).Select(x => x.PolicyId).ToListAsync();

        // Only the id, name, source and claim are set. The other fields are left at their
        // defaults.
        DeviceFingerprintTokenPolicyUpdateRequest Update(int policyId, int? identitySourceId, string claim = TestApp.AllPermissions) =>
            new(ServiceType.AdminConsole, Admin, "1") { PolicyId = policyId, Name = "Changed", IdentitySourceId = identitySourceId, PermissionsClaimValue = claim };

        // Moving the org-wide policy onto the source that has its own policy names that source.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => service.UpdateDeviceFingerprintTokenPolicy(Update(ids[0], source.IdentitySourceId)));
        // The message names the clashing policy and its source by name.
        Assert.Equal("A policy, Local, with the identity source set to Local already exists", error.Message);
        // An unknown policy id throws an ArgumentException with its own message.
        Assert.Equal("Policy not found", (await Assert.ThrowsAsync<ArgumentException>(() => service.UpdateDeviceFingerprintTokenPolicy(Update(999, null)))).Message);
        // A claim without update permission is refused with an AuthorizationException.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.UpdateDeviceFingerprintTokenPolicy(Update(ids[0], null, "1/*~0/0/RD/POL")));
        // Identity source 5 does not exist, yet the refusal is about permission, so that check
        // comes before any lookup of the source.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.CreateDeviceFingerprintTokenPolicy(DeviceFingerprintCreate("No", 5, "1/*~0/0/UP/POL")));
        // None of the refused calls stored the name "Changed".
        Assert.DoesNotContain("Changed", await app.Db().Set<DeviceFingerprintTokenPolicy>().Select(x => x.Name).ToListAsync());

        // Keeping its own identity source is no conflict.
        await service.UpdateDeviceFingerprintTokenPolicy(Update(ids[1], source.IdentitySourceId));
        // Re-read through the base Policy set by id. The policy keeps its own source, which is not
        // a clash.
        Assert.Equal("Changed", (await app.Db().Set<Policy>().FindAsync(ids[1]))!.Name);
    }

    // ---------------------------------------------------------------- J14 domains

    [Fact]
    public async Task J14_Domains()
    {
        // Two applications are assigned to one domain, and the FQDN lookup is checked.
        using var app = new TestApp();
        await AddOrganisation(app);
        var appIds = await AddApplications(app, "Portal", "Mail");
        // The domain row is seeded directly, so its FQDN is known to DoesFqdnExist.
        var domain = await app.Add(new Domain { OrgId = 1, FQDN = "acme.example" });
        var service = app.Get<IDomainService>();

        // Only the seeded FQDN exists, so the second lookup is false.
        Assert.True(await service.DoesFqdnExist("acme.example"));
        Assert.False(await service.DoesFqdnExist("other.example"));

        // Both applications go to the same domain, one request each.
        foreach (var appId in appIds)
        {
            var result = await service.AssignApplication(new AssignApplicationDomainRequest(ServiceType.AdminConsole, Admin, "1")
            {
                ApplicationId = appId, DomainId = domain.DomainId, PermissionsClaimValue = TestApp.AllPermissions,
            });
            // If an assignment fails, its error message is shown.
            Assert.True(result.Success, result.ErrorMessage);
        }
        var links = await app.Db().Set<ApplicationDomain>().OrderBy(x => x.ApplicationId).ToListAsync();
        // One link per application, ordered by application id to match the order of appIds.
        Assert.Equal(appIds, links.Select(x => x.ApplicationId));
        Assert.All(links, x => Assert.Equal(domain.DomainId, x.DomainId));

        // A name of a single space counts as empty.
        Assert.Equal("Domain cannot be null or empty!", (await Assert.ThrowsAsync<ArgumentException>(() => service.DoesFqdnExist(" "))).Message);
    }

    [Fact]
    public async Task DomainChecksNameAndAssignmentInput()
    {
        // Bad FQDNs and failed assignments are checked against one seeded domain and one
        // application.
        using var app = new TestApp();
        await AddOrganisation(app);
        var appId = (await AddApplications(app, "Portal"))[0];
        var domain = await app.Add(new Domain { OrgId = 1, FQDN = "acme.example" });
        var service = app.Get<IDomainService>();

        // An "@" in the name is refused, and so is a space on the next line, with the same
        // message.
        Assert.Equal("Domain cannot contain any spaces or @ chracters", (await Assert.ThrowsAsync<ArgumentException>(() => service.DoesFqdnExist("a@acme.example"))).Message);
        Assert.Equal("Domain cannot contain any spaces or @ chracters", (await Assert.ThrowsAsync<ArgumentException>(() => service.DoesFqdnExist("acme example"))).Message);

        // Returns only the error message, which is what each assertion below compares.
        async Task<string> Assign(int domainId, int applicationId, string claim = TestApp.AllPermissions) =>
            (await service.AssignApplication(new AssignApplicationDomainRequest(ServiceType.AdminConsole, Admin, "1")
            {
                ApplicationId = applicationId, DomainId = domainId, PermissionsClaimValue = claim,
            })).ErrorMessage;

        // An unknown domain and an unknown application each give their own message.
        Assert.Equal("Assignment Failed! Domain does not exist!", await Assign(999, appId));
        Assert.Equal("Assignment Failed! Application does not exist", await Assign(domain.DomainId, 999));
        // A claim that lacks assign permission fails as a result message, not as an exception.
        Assert.Equal("Assignment Failed! You do not have the required permission(s) to assign this Application to this Domain",
            await Assign(domain.DomainId, appId, "1/*~0/0/AD/APP"));
        // None of the refused assignments stored a link.
        Assert.Equal(0, await app.Db().Set<ApplicationDomain>().CountAsync());
    }

    // ---------------------------------------------------------------- J15 grid card token policy

    private static GridCardTokenPolicyCreateRequest GridCardCreate(string name, int? identitySourceId, int challengeLength = 3, int passcodeLength = 4, string claim = TestApp.AllPermissions) =>
        new(ServiceType.AdminConsole, Admin, "1")
        {
            OrgId = 1, Name = name, Description = name + " description", PolicyStatus = PolicyStatus.Enabled, PinRequired = true,
            IdentitySourceId = identitySourceId, ChallengeLength = challengeLength, PasscodeLength = passcodeLength,
            AllowNavigationWrapping = true, PermissionsClaimValue = claim,
        };

    /// <summary>
    /// Every field is the opposite of what GridCardCreate sets, and the default lengths are 5 and
    /// 6, so an update shows up in every field.
    /// </summary>
    private static GridCardTokenPolicyUpdateRequest GridCardUpdate(int policyId, int? identitySourceId, int challengeLength = 5, int passcodeLength = 6, string claim = TestApp.AllPermissions) =>
        new(ServiceType.AdminConsole, Admin, "1")
        {
            PolicyId = policyId, Name = "Changed", Description = "new", PolicyStatus = PolicyStatus.Disabled, PinRequired = false,
            IdentitySourceId = identitySourceId, ChallengeLength = challengeLength, PasscodeLength = passcodeLength,
            AllowNavigationWrapping = false, PermissionsClaimValue = claim,
        };

    /// <summary>
    /// Creates an all-sources grid card policy and a local one, then updates the first.
    /// </summary>
    [Fact]
    public async Task J15_GridCardTokenPolicy()
    {
        using var app = new TestApp();
        var organisation = await AddOrganisation(app);
        var source = await AddLocalSource(app, organisation);
        var service = app.Get<IGridCardTokenPolicyService>();

        // Lengths of 2 and 2 are accepted. The check asks for at least 2.
        await service.CreateGridCardTokenPolicy(GridCardCreate("All", null, 2, 2));
        await service.CreateGridCardTokenPolicy(GridCardCreate("Local", source.IdentitySourceId, 3, 4));
        var policies = await app.Db().Set<GridCardTokenPolicy>().OrderBy(x => x.PolicyId).ToListAsync();
        // The cast gives the first tuple an int? element, so that both tuples have the same type.
        Assert.Equal([("All", (int?)null, 2, 2), ("Local", source.IdentitySourceId, 3, 4)],
            policies.Select(x => (x.Name, x.IdentitySourceId, x.ChallengeLength, x.PasscodeLength)));

        // The org-wide policy moves to no other source; its fields change.
        await service.UpdateGridCardTokenPolicy(GridCardUpdate(policies[0].PolicyId, null, 5, 6));
        // The row is re-read after the update to see the saved values.
        var updated = await app.Db().Set<GridCardTokenPolicy>().SingleAsync(x => x.PolicyId == policies[0].PolicyId);
        // Name, description, status, PIN flag, both lengths and navigation wrapping all changed.
        Assert.Equal(("Changed", "new", PolicyStatus.Disabled, false, 5, 6, false),
            (updated.Name, updated.Description, updated.Status, updated.PinRequired, updated.ChallengeLength, updated.PasscodeLength, updated.AllowNavigationWrapping));

        // Source 99 matches no policy, so no clash is found. The challenge length of 1 is below 2
        // and is what gets reported.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => service.CreateGridCardTokenPolicy(GridCardCreate("Short", 99, challengeLength: 1)));
        Assert.Equal("The challenge length must be set to a number equal to or greater then 2", error.Message);
    }

    [Fact]
    public async Task GridCardTokenPolicyChecksOrder()
    {
        // Each call below breaks more than one rule, to show which rule is reported first.
        using var app = new TestApp();
        var organisation = await AddOrganisation(app);
        var source = await AddLocalSource(app, organisation);
        var service = app.Get<IGridCardTokenPolicyService>();
        await service.CreateGridCardTokenPolicy(GridCardCreate("All", null));
        await service.CreateGridCardTokenPolicy(GridCardCreate("Local", source.IdentitySourceId));
        // ids[0] is the all-sources policy and ids[1] is the local one.
        var ids = await app.Db().Set<GridCardTokenPolicy>().OrderBy(x => x.PolicyId).Select(x => x.PolicyId).ToListAsync();

        // On create the duplicate is reported before a bad length.
        Assert.Equal("A policy, Local, with the identity source set to Local already exists",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.CreateGridCardTokenPolicy(GridCardCreate("Dup", source.IdentitySourceId, 1, 1)))).Message);
        // Challenge length 2 passes. Passcode length 1 is below 2 and is the error reported.
        Assert.Equal("The passcode length must be set to a number equal to or greater then 2",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.CreateGridCardTokenPolicy(GridCardCreate("Short", 99, 2, 1)))).Message);
        // A claim that lacks create permission is refused.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.CreateGridCardTokenPolicy(GridCardCreate("No", 99, claim: "1/TKS~0/0/CR/POL")));

        // On update the permission comes first, then the lengths, then the identity source.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.UpdateGridCardTokenPolicy(GridCardUpdate(ids[0], null, 1, 1, "2/*~0/0/*/*")));
        // The move onto the local source would clash, but the passcode length of 1 is reported
        // first.
        Assert.Equal("The passcode length must be set to a number equal to or greater then 2",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.UpdateGridCardTokenPolicy(GridCardUpdate(ids[0], source.IdentitySourceId, 2, 1)))).Message);
        // Moving the local policy to all sources clashes with "All".
        Assert.Equal("A policy, All, with the identity source set to all identity sources already exists",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.UpdateGridCardTokenPolicy(GridCardUpdate(ids[1], null)))).Message);
        // An unknown policy id throws an ArgumentException with its own message.
        Assert.Equal("Policy not found", (await Assert.ThrowsAsync<ArgumentException>(() => service.UpdateGridCardTokenPolicy(GridCardUpdate(999, null)))).Message);
        // Both policies kept their names, so no refused update was saved.
        Assert.Equal(2, await app.Db().Set<GridCardTokenPolicy>().CountAsync(x => x.Name != "Changed"));
    }

    // ---------------------------------------------------------------- J18 identity sources

    private static AzureAdIdentitySource Azure(string name, bool premium, AccessUserCredentialStorageMethod? storage, bool useNewApi) =>
        new(name, 1, "app-" + name, "secret", "tenant-" + name, "client_credentials", "access@acme.example", "pw", "https://graph.microsoft.com",
            "client-" + name, null, AzureMultitenantType.Disabled, true, true, true, premium, storage, "thumb", false, false, EntraCloudType.Global, useNewApi);

    [Fact]
    public async Task J18_IdentitySources()
    {
        // Two Azure AD identity sources are created, then the directory behind the first one is
        // used.
        using var app = new TestApp();
        await AddOrganisation(app);
        var service = app.Get<IIdentitySourceService>();

        // The first source stores the user's credentials with a storage method and keeps the old
        // API.
        await service.CreateAzureIdentitySource(Azure("Entra", true, AccessUserCredentialStorageMethod.SafeIdTokenService, false));
        // The second source passes no storage method and uses the new API.
        await service.CreateAzureIdentitySource(Azure("Entra new API", true, null, true));
        var sources = await app.Db().Set<AzureAdIdentitySource>().OrderBy(x => x.IdentitySourceId).ToListAsync();
        // The second source is stored with no access user name, although the same user name went
        // into both constructors.
        Assert.Equal([("Entra", "tenant-Entra", "access@acme.example", false), ("Entra new API", "tenant-Entra new API", null, true)],
            sources.Select(x => (x.IdentitySourceName, x.TenantId, x.UserName, x.UseNewApi)));

        // The directory behind the new source answers for it: a user's licence and a policy's groups.
        var tenant = app.Stub<Stubs.AzureTenants>().For(sources[0].IdentitySourceId);
        // A user and a group are placed in the directory of the first source, and the calls below
        // read them.
        tenant.Users.Add(new AzureAdUser(null) { Id = "a1", DisplayName = "Ann Lee", Upn = "ann@acme.example" });
        tenant.Groups.Add(new AzureAdGroup { Id = "g1", DisplayName = "Staff" });
        // The licence service finds the directory user by UserUuid "a1".
        var licenses = app.Get<ILicenseService>();
        // A limit of 100 gives the key "KEY-MfaUserLicense-100", which the result message below
        // quotes.
        var license = await app.Add(UnverifiedLicense(LicenseType.MfaUserLicense));
        // The assignment reads the user's display name and UPN from the directory for its message.
        var assigned = await licenses.AssignUserMfaLicense(new UserMfaLicenseAssignRequest(ServiceType.AdminConsole, Admin, "1")
        {
            IdentitySourceId = sources[0].IdentitySourceId, UserUuid = "a1", LicenseId = license.LicenseId, PermissionsClaimValue = TestApp.AllPermissions,
        });
        Assert.Equal("License KEY-MfaUserLicense-100 has sucessfully be assigned to User Ann Lee (ann@acme.example)", assigned.ResultMessage);
        // Two groups are named: "g1" is in the directory and "gone" is not.
        await licenses.CreateLicenseAssignmentPolicy(new LicenseAssignmentPolicyCreateRequest(ServiceType.AdminConsole, Admin, "1")
        {
            OrgId = 1, Name = "Staff", Description = "", PolicyStatus = PolicyStatus.Enabled, AllLicenses = true, AssignedLicenseIds = [],
            GroupAssignments = [new() { IdentitySourceId = sources[0].IdentitySourceId, Identifier = "g1" }, new() { IdentitySourceId = sources[0].IdentitySourceId, Identifier = "gone" }],
            PermissionsClaimValue = TestApp.AllPermissions,
        });
        // A group that the directory doesn't hold is left out of the policy.
        Assert.Equal("g1", (await app.Db().Set<LicenseAssignmentPolicyGroupAssignment>().SingleAsync()).Identifier);
    }

    // ---------------------------------------------------------------- J19 licences

    /// <summary>
    /// A licence row as an install would leave it, with an installation key that is not signed by
    /// the vendor (so no licence check passes on it).
    /// </summary>
    private static License UnverifiedLicense(LicenseType type, int tokenLimit = 100, int orgId = 1) =>
        new(orgId, DateTime.UtcNow.AddDays(10), tokenLimit, Convert.ToBase64String(new byte[200]), $"KEY-{type}-{tokenLimit}", type);

    [Fact]
    public async Task J19_Licences()
    {
        // Seeds three OATH tokens and two RFID tokens, one of them assigned, under an organisation
        // with no valid licence.
        using var app = new TestApp();
        await AddOrganisation(app, retentionDays: 30);
        // Three OATH tokens, one of which is assigned on the next line but one.
        var tokens = await AddTokens(app, 1, 3);
        // The RFID tokens count as prox tokens in the summary.
        await AddTokens(app, 1, 2, TokenProductType.RfidToken);
        // Assigns the first OATH token to user "u1", so the summary counts it as assigned.
        await app.Add(new TokenAssignment { OrgId = 1, TokenId = tokens[0].TokenId, IdentitySourceUserUuid = "u1", TokenProductType = TokenProductType.OathOtpToken });
        var service = app.Get<ILicenseService>();

        // A key that doesn't verify is refused, and nothing is stored.
        var online = await service.InstallLicense(new OnlineLicenseInstallRequest(TestApp.AllPermissions, ServiceType.AdminConsole, Admin, "1")
        {
            OrgId = 1, LicenseKey = "0123-4567-89AB-CDEF-0123-4567-89AB-CDEF", CacAppNameFromSacConfig = "cac",
        });
        // The key fails verification and comes back as the wrong key type, with nothing installed.
        Assert.Equal((false, "Incorrect license key type!"), (online.LicenseInstalled, online.ErrorMessage));
        Assert.Equal(0, await app.Db().Set<License>().CountAsync());

        // With no valid licence: no tokens are licensed, none may be imported.
        Assert.Equal(0, await service.GetOrganisationTokenLimit(1, LicenseType.CustomerAdministrationConsole, false, false));
        Assert.False(await service.CanOrganisationImportTokens(1, 1, false));
        Assert.False(await service.DoesOrganisationHaveEnoughLicenses(1, LicenseType.CustomerAdministrationConsole, false, false));
        var summary = await service.GetOrganisationLicenseSummary(1, false, false);
        // 5 tokens in total: 3 OATH (1 assigned, 2 unassigned), 2 prox from the RFID batch, and 0
        // FIDO.
        Assert.Equal((5, 3, 1, 2, 2, 0), (summary.TokenCount, summary.NumberOfOathTokens, summary.NumberOfOathTokensAssigned,
            summary.NumberOfOathTokensUnassigned, summary.NumberOfProxTokens, summary.NumberOfFidoTokens));
        // Licensed counts are all 0. Both retention figures give the organisation's 30 days, and
        // the maximum is 999.
        Assert.Equal((0, 0, 0, 30, 30, 999), (summary.TotalLicensedCacTokenCount, summary.TotalLicensedUcTokenCount, summary.TotalUserMfaLicenses,
            summary.NumberOfDaysOfLogRetention, summary.DaysOfActivityLogRetention, summary.MaximumNumberOfDaysOfLogRetention));

        // No licence, nothing to expire: no reminder goes out.
        await service.SendExpirationReminderEmails(LicenseType.CustomerAdministrationConsole);
        // SentMessages of the mail service from app.Stub is empty.
        Assert.Empty(app.Stub<Stubs.EmailService>().SentMessages);

        // The app name is this machine's id.
        await service.SetOrganisationAppName(1, LicenseType.CustomerAdministrationConsole);
        // CacAppName now holds the machine id, and UcAppName keeps the "uc" that AddOrganisation
        // set.
        Assert.Equal((service.GetMachineId(), "uc"), ((await app.Db().Set<Organisation>().FindAsync(1))!.CacAppName, (await app.Db().Set<Organisation>().FindAsync(1))!.UcAppName));
    }

    [Fact]
    public async Task LicenceInstallRefusesAnEmptyKeyAnUnverifiedRequestCodeAndCallersWithoutTheLicencePermission()
    {
        using var app = new TestApp();
        await AddOrganisation(app);
        var service = app.Get<ILicenseService>();

        // A key of a single space counts as empty.
        var empty = await service.InstallLicense(new OnlineLicenseInstallRequest(TestApp.AllPermissions, ServiceType.AdminConsole, Admin, "1") { OrgId = 1, LicenseKey = " " });
        Assert.Equal((false, "License key cannot be empty!"), (empty.LicenseInstalled, empty.ErrorMessage));
        var unverified = await service.InstallLicense(new OfflineLicenseInstallRequest(TestApp.AllPermissions, ServiceType.AdminConsole, Admin, "1")
        {
            OrgId = 1, LicenseInstallationRequestCode = Convert.ToBase64String(new byte[200]), CacAppNameFromSacConfig = "cac",
        });
        // The offline request code fails verification, and the service returns the exception's
        // text as ErrorMessage instead of throwing.
        Assert.Equal((false, "Object reference not set to an instance of an object."), (unverified.LicenseInstalled, unverified.ErrorMessage));
        Assert.Equal(0, await app.Db().Set<License>().CountAsync());

        // The online request throws when the claim lacks licence permission.
        var error = await Assert.ThrowsAsync<AuthorizationException>(() => service.InstallLicense(
            new OnlineLicenseInstallRequest("1/*~0/0/CR/POL", ServiceType.AdminConsole, Admin, "1") { OrgId = 1, LicenseKey = "00" }));
        Assert.Equal("You are not authorized to install licenses", error.Message);
        // The offline request is refused for the same missing permission, but returns a failed
        // result with the message rather than throwing.
        var offline = await service.InstallLicense(new OfflineLicenseInstallRequest("1/*~0/0/CR/POL", ServiceType.AdminConsole, Admin, "1")
        {
            OrgId = 1, LicenseInstallationRequestCode = Convert.ToBase64String(new byte[200]),
        });
        // So the two request types report a refused permission in two different ways.
        Assert.Equal((false, "You are not authorized to install licenses"), (offline.LicenseInstalled, offline.ErrorMessage));
    }

    [Fact]
    public async Task LicenceRowsThatDontVerifyGiveNothing()
    {
        using var app = new TestApp();
        await AddOrganisation(app);
        // A licence row of a type that counts tokens, which is the one checked on the lines below.
        var license = await app.Add(UnverifiedLicense(LicenseType.CustomerAdministrationConsole));
        // A second row, whose type is used by the last assertion.
        await app.Add(UnverifiedLicense(LicenseType.ActivityLogRetention));
        var service = app.Get<ILicenseService>();
        // The organisation is loaded so it can be passed to GetLicenseStatus.
        var organisation = (await app.Db().Set<Organisation>().FindAsync(1))!;

        // The vendor's certificate is a placeholder, so the signature check of any installation
        // key ends in a NullReferenceException: a licence row gives no status, limit, retention or reminder.
        Assert.Throws<NullReferenceException>(() => service.GetLicenseStatus(organisation, license, false, false));
        // Reading the limit, the retention maximum or the reminders all go through the same
        // signature check and throw in the same way.
        await Assert.ThrowsAsync<NullReferenceException>(() => service.GetOrganisationTokenLimit(1, LicenseType.CustomerAdministrationConsole, false, false));
        await Assert.ThrowsAsync<NullReferenceException>(() => service.GetMaximumLogRetentionDayCountByOrgId(1));
        await Assert.ThrowsAsync<NullReferenceException>(() => service.SendExpirationReminderEmails(LicenseType.CustomerAdministrationConsole));
        // The reminder run threw before any mail went out.
        Assert.Empty(app.Stub<Stubs.EmailService>().SentMessages);
        // ActivityLogRetention is refused as a token-limit type with an ArgumentException, and the
        // signature check is not reached, so the type check comes first.
        Assert.Equal("License is not valid for token limit counts!",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.GetOrganisationTokenLimit(1, LicenseType.ActivityLogRetention, false, false))).Message);
    }

    [Fact]
    public async Task MfaUserLicenceAssignment()
    {
        // Assigns the MFA licence to directory users and removes it again, under various claims.
        using var app = new TestApp();
        var organisation = await AddOrganisation(app);
        // The OktaIdentitySource that both users below belong to.
        var okta = await app.Add<IdentitySource>(new OktaIdentitySource("Okta", 1, false, false, false, false, false));
        var local = await AddLocalSource(app, organisation);
        // Two users are added to the directory of that source, and the assignment messages quote
        // their names and logins.
        app.Stub<Stubs.OktaService>().AddUser(okta.IdentitySourceId, "u1", new OktaUserProfile { Login = "ann@acme.example", FirstName = "Ann", LastName = "Lee" });
        app.Stub<Stubs.OktaService>().AddUser(okta.IdentitySourceId, "u2", new OktaUserProfile { Login = "bob@acme.example", FirstName = "Bob", LastName = "Ray" });
        // The licence is not verified on assignment, so this row is enough.
        var license = await app.Add(UnverifiedLicense(LicenseType.MfaUserLicense));
        var service = app.Get<ILicenseService>();

        // Returns the result message, whether the call succeeded or was refused.
        async Task<string> Assign(int identitySourceId, string uuid, string claim = TestApp.AllPermissions) =>
            (await service.AssignUserMfaLicense(new UserMfaLicenseAssignRequest(ServiceType.AdminConsole, Admin, "1")
            {
                IdentitySourceId = identitySourceId, UserUuid = uuid, LicenseId = license.LicenseId, PermissionsClaimValue = claim,
            })).ResultMessage;

        // Assignment records the pairing; it does not read the licence key.
        Assert.Equal("License KEY-MfaUserLicense-100 has sucessfully be assigned to User Ann Lee (ann@acme.example)", await Assign(okta.IdentitySourceId, "u1"));
        // A second user can hold the same licence.
        Assert.Equal("License KEY-MfaUserLicense-100 has sucessfully be assigned to User Bob Ray (bob@acme.example)", await Assign(okta.IdentitySourceId, "u2"));
        // Repeating a pairing is not an error; the message says it already exists and no row is
        // added.
        Assert.Equal("License KEY-MfaUserLicense-100 has already be assigned to User Ann Lee (ann@acme.example)", await Assign(okta.IdentitySourceId, "u1"));
        // A uuid that the directory does not hold gives "User not found!".
        Assert.Equal("User not found!", await Assign(okta.IdentitySourceId, "nobody"));
        // The two claims fail two different checks, one on the user side and one on the licence
        // side, each with its own message.
        Assert.Equal("You are not permitted to assign Licenses to this User!", await Assign(okta.IdentitySourceId, "u1", "1/*~0/0/RD/USR"));
        Assert.Equal("You are not permitted to assign Users to this License!", await Assign(okta.IdentitySourceId, "u1", "1/*~0/0/AML/USR"));
        // A local identity source is not supported for this assignment.
        await Assert.ThrowsAsync<NotSupportedException>(() => Assign(local.IdentitySourceId, "u1"));
        var assignments = await app.Db().Set<UserMfaLicenseAssignment>().OrderBy(x => x.UserMfaLicenseAssignmentId).ToListAsync();
        // Only the two successful assignments were stored, in the order they were made.
        Assert.Equal(["u1", "u2"], assignments.Select(x => x.UserUuid));

        // Whether the user holds a valid licence is the licence check: it doesn't verify.
        await Assert.ThrowsAsync<NullReferenceException>(() => service.DoesUserHaveAValidMfaLicense(1, okta.IdentitySourceId, "u1"));
        // A user with no assignment gets false, without going through the licence check that
        // throws on the line above.
        Assert.False(await service.DoesUserHaveAValidMfaLicense(1, okta.IdentitySourceId, "u3"));

        // Builds an unassign request for an assignment id, with full permission by default.
        UserMfaLicenseUnassignRequest Unassign(int id, string claim = TestApp.AllPermissions) =>
            new(ServiceType.AdminConsole, Admin, "1") { UserMfaLicenseAssignmentId = id, PermissionsClaimValue = claim };
        // This claim passes assignment but not unassignment.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.UnassignUserMfaLicense(Unassign(assignments[0].UserMfaLicenseAssignmentId, "1/*~0/0/AML/USR")));
        // With full permission the first assignment is removed.
        await service.UnassignUserMfaLicense(Unassign(assignments[0].UserMfaLicenseAssignmentId));
        // A user gone from the directory is checked against the organisation's claim alone.
        app.Stub<Stubs.OktaService>().RemoveUser(okta.IdentitySourceId, "u2");
        // The second user has gone from the directory; this claim is refused, and the claim on the
        // next line is accepted.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.UnassignUserMfaLicense(Unassign(assignments[1].UserMfaLicenseAssignmentId, "2/*~0/0/*/*")));
        await service.UnassignUserMfaLicense(Unassign(assignments[1].UserMfaLicenseAssignmentId, "1/*~0/0/UML/USR"));
        // Both assignments are gone.
        Assert.Equal(0, await app.Db().Set<UserMfaLicenseAssignment>().CountAsync());
        // An unknown assignment id throws with its own message.
        Assert.Equal("Assignment not found", (await Assert.ThrowsAsync<ArgumentException>(() => service.UnassignUserMfaLicense(Unassign(999)))).Message);
    }

    [Fact]
    public async Task LicenceAssignmentPolicies()
    {
        // Policies over three MFA licences, one of which belongs to organisation 2.
        using var app = new TestApp();
        await AddOrganisation(app);
        await AddOrganisation(app, orgId: 2, subdomain: "two");
        var okta = await app.Add<IdentitySource>(new OktaIdentitySource("Okta", 1, false, false, false, false, false));
        // The limits 10, 20 and 30 give each licence a distinct key.
        var first = await app.Add(UnverifiedLicense(LicenseType.MfaUserLicense, 10));
        var second = await app.Add(UnverifiedLicense(LicenseType.MfaUserLicense, 20));
        // This licence belongs to organisation 2, and the request is made for organisation 1.
        var foreign = await app.Add(UnverifiedLicense(LicenseType.MfaUserLicense, 30, orgId: 2));
        var service = app.Get<ILicenseService>();

        // Builds a create request for organisation 1 with no groups. The licence ids fill
        // AssignedLicenseIds.
        LicenseAssignmentPolicyCreateRequest Create(string name, bool allUsers, bool allLicenses, params int[] licenseIds) =>
            new(ServiceType.AdminConsole, Admin, "1")
            {
                OrgId = 1, Name = name, Description = name, PolicyStatus = PolicyStatus.Enabled, AllUsers = allUsers, AllLicenses = allLicenses,
                AssignedLicenseIds = licenseIds.ToList(), GroupAssignments = [], PermissionsClaimValue = TestApp.AllPermissions,
            };

        // All users and all licences, with no licence ids listed.
        await service.CreateLicenseAssignmentPolicy(Create("Everyone", true, true));
        await service.CreateLicenseAssignmentPolicy(Create("Some licences", true, false, first.LicenseId, second.LicenseId));
        // Licenses is included so that the links of each policy can be read.
        var policies = await app.Db().Set<LicenseAssignmentPolicy>().Include(x => x.Licenses).OrderBy(x => x.PolicyId).ToListAsync();
        Assert.Equal(["Everyone", "Some licences"], policies.Select(x => x.Name));
        // A policy for all licences stores no licence links.
        Assert.Empty(policies[0].Licenses);
        // Sorted, because the order of the links is not fixed.
        Assert.Equal([first.LicenseId, second.LicenseId], policies[1].Licenses.Select(x => x.LicenseId).Order());

        // Only one policy may have both all users and all licences.
        Assert.Equal("A Policy (Everyone) with All Licenses and All Users set to true already exists",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.CreateLicenseAssignmentPolicy(Create("Again", true, true)))).Message);
        // The message names the first licence id that is not found.
        Assert.Equal("License with ID 999 not found",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.CreateLicenseAssignmentPolicy(Create("Missing", true, false, 999)))).Message);
        // A licence of another organisation is refused as an authorisation failure.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.CreateLicenseAssignmentPolicy(Create("Foreign", true, false, foreign.LicenseId)));
        var groups = Create("Okta groups", false, true);
        groups.GroupAssignments = [new LicenseAssignmentPolicyGroupAssignment { IdentitySourceId = okta.IdentitySourceId, Identifier = "g1" }];
        // Group assignments on the OktaIdentitySource are not supported when creating a policy.
        await Assert.ThrowsAsync<NotSupportedException>(() => service.CreateLicenseAssignmentPolicy(groups));
        var noPermission = Create("No", true, false);
        noPermission.PermissionsClaimValue = "1/*~0/0/UP/POL";
        // A claim that lacks create permission is refused.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.CreateLicenseAssignmentPolicy(noPermission));

        // Builds an update request that renames the policy to "Changed" and disables it. The
        // licence ids fill AssignedLicenseIds.
        LicenseAssignmentPolicyUpdateRequest Update(int policyId, bool allUsers, bool allLicenses, params int[] licenseIds) =>
            new(ServiceType.AdminConsole, Admin, "1")
            {
                PolicyId = policyId, Name = "Changed", Description = "new", PolicyStatus = PolicyStatus.Disabled, AllUsers = allUsers, AllLicenses = allLicenses,
                AssignedLicenseIds = licenseIds.ToList(), GroupAssignments = [], PermissionsClaimValue = TestApp.AllPermissions,
            };

        // The licence list is replaced, and the group list cleared; the all-users-all-licences policy keeps its place.
        var db = app.Db();
        (await db.Set<LicenseAssignmentPolicy>().Include(x => x.GroupAssignments).SingleAsync(x => x.PolicyId == policies[1].PolicyId))
            .GroupAssignments.Add(new() { IdentitySourceId = okta.IdentitySourceId, Identifier = "g1" });
        // Saves a group on the second policy, so that clearing the groups can be seen.
        await db.SaveChangesAsync();
        // The update keeps only the second licence, and its empty GroupAssignments removes the
        // saved group.
        await service.UpdateLicenseAssignmentPolicy(Update(policies[1].PolicyId, true, false, second.LicenseId));
        // No group rows are left.
        Assert.Empty(await app.Db().Set<LicenseAssignmentPolicyGroupAssignment>().ToListAsync());
        // The all-users-all-licences policy is updated with the same flags, which does not clash
        // with itself.
        await service.UpdateLicenseAssignmentPolicy(Update(policies[0].PolicyId, true, true));
        var updated = await app.Db().Set<LicenseAssignmentPolicy>().Include(x => x.Licenses).SingleAsync(x => x.PolicyId == policies[1].PolicyId);
        // The second policy now has one licence link, the second licence, and is renamed and
        // disabled.
        Assert.Equal(("Changed", PolicyStatus.Disabled, second.LicenseId), (updated.Name, updated.Status, Assert.Single(updated.Licenses).LicenseId));
        // Both policies are now named "Changed". The clash is with the first policy, which holds
        // all users and all licences.
        Assert.Equal("A Policy (Changed) with All Licenses and All Users set to true already exists",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.UpdateLicenseAssignmentPolicy(Update(policies[1].PolicyId, true, true)))).Message);
        // An unknown policy id throws an ArgumentException with its own message.
        Assert.Equal("Policy not found", (await Assert.ThrowsAsync<ArgumentException>(() => service.UpdateLicenseAssignmentPolicy(Update(999, true, true)))).Message);
    }

    // ---------------------------------------------------------------- J22 organisations

    private static CreateOrganisationRequest OrganisationCreate(string name, string subdomain, string email) => new()
    {
        Name = name, SafeIdSubdomain = subdomain, AdminUserFirstName = "Ann", AdminUserLastName = "Admin", AdminUserEmail = email,
        AdminMobileNumber = "+44 7700 900000", UserConsoleEnabled = true, ManageOtherAuthenticationMethods = true,
        SafeIdQrCodeEnabled = true, SafeIdAppServiceEnabled = false,
    };

    [Fact]
    public async Task J22_Organisations()
    {
        // Creates two cloud organisations and one on-premises organisation, then checks what each
        // one was given.
        using var app = new TestApp();
        // Records the mail sent during the setup below.
        var mail = app.Stub<Stubs.EmailService>();
        var service = app.Get<IOrganisationService>();

        await service.CreateOrganisation(OrganisationCreate("Acme", "acme", "ann@acme.example"));
        await service.CreateOrganisation(OrganisationCreate("Beta", "beta", "ann@beta.example"));
        // The on-premises organisation brings its own SMTP settings.
        var onPremises = await service.CreateOnPremisesOrganisation(new CreateOnPremisesOrganisationRequest
        {
            Name = "Gamma", SafeIdSubdomain = "gamma", AdminUserFirstName = "Gus", AdminUserLastName = "Admin", AdminUserEmail = "gus@gamma.example",
            AdminMobileNumber = "1", SmtpServer = "smtp.gamma.example", SmtpServerPort = 587, SmtpSslOption = SmtpSslOptions.None,
            FromEmailAddress = "noreply@gamma.example", FromName = "Gamma",
        });

        // A single context loads every collection, so each one can be counted.
        var db = app.Db();
        // Loads each organisation with its users, policies, identity sources, applications and
        // contacts.
        var organisations = await db.Set<Organisation>().Include(x => x.Users).Include(x => x.Policies).Include(x => x.IdentitySources)
            .Include(x => x.Applications).Include(x => x.Contacts).OrderBy(x => x.OrgId).ToListAsync();
        // Organisations in OrgId order match the creation order.
        Assert.Equal(["Acme", "Beta", "Gamma"], organisations.Select(x => x.Name));
        // Numbers come from the counter (starting after 43892921) with one random digit appended.
        Assert.Equal(["43892922", "43892923", "43892924"], organisations.Select(x => x.OrganisationNo.ToString()[..8]));
        // UseRalmefenEmailServerSettings is true for the two cloud organisations and false for the
        // one with its own SMTP server.
        Assert.Equal([true, true, false], organisations.Select(x => x.UseRalmefenEmailServerSettings));
        Assert.Equal("smtp.gamma.example", organisations[2].SmtpServer);
        // Each organisation starts with nine policies.
        Assert.All(organisations, x => Assert.Equal(9, x.Policies.Count));
        // Each starts with exactly one identity source, a local one.
        Assert.All(organisations, x => Assert.IsType<LocalIdentitySource>(Assert.Single(x.IdentitySources)));
        // Each starts with one application, named "Admin Console".
        Assert.All(organisations, x => Assert.Equal("Admin Console", Assert.Single(x.Applications).ApplicationName));
        // The admin user and the contact each take the email address from the request.
        Assert.Equal(["ann@acme.example", "ann@beta.example", "gus@gamma.example"], organisations.Select(x => Assert.Single(x.Users).Email));
        Assert.Equal(["ann@acme.example", "ann@beta.example", "gus@gamma.example"], organisations.Select(x => Assert.Single(x.Contacts).EmailAddress));
        // Acme has a single role, and it holds its admin user.
        var adminRole = await db.Set<Role>().Include(x => x.Permissions).Include(x => x.Users).SingleAsync(x => x.OrgId == organisations[0].OrgId);
        Assert.Equal(organisations[0].Users[0].UserId, Assert.Single(adminRole.Users).UserId);
        // The role has one permission, with "*" as both object type and operation.
        Assert.Equal(("*", "*"), (Assert.Single(adminRole.Permissions).ObjectType, adminRole.Permissions[0].ObjectOperation));

        // Each admin gets a login; cloud admins are mailed the reset link, on-premises ones get the token back.
        var logins = await db.Set<Web.UserLogin>().OrderBy(x => x.UserLoginId).ToListAsync();
        // Each login user name is "admin" at the organisation's subdomain under the service
        // domain.
        Assert.Equal(["admin@acme.idservice.example", "admin@beta.idservice.example", "admin@gamma.idservice.example"], logins.Select(x => x.UserName));
        // The on-premises call returns the admin's user name and the reset token that is stored on
        // the login.
        Assert.Equal(("admin@gamma.idservice.example", logins[2].PasswordResetToken), (onPremises.AdminUserName, onPremises.PasswordResetToken));
        // Mail is keyed by organisation id, and only the two cloud organisations got any.
        Assert.Equal([organisations[0].OrgId, organisations[1].OrgId], mail.SentMessages.Keys.Order());
        // Checks the reset mail of the two cloud organisations.
        for (var i = 0; i < 2; i++)
        {
            // One message per cloud organisation.
            var message = Assert.Single(mail.SentMessages[organisations[i].OrgId]);
            // Sent to the admin user, with a blind copy to the sender address on the next line.
            Assert.Equal(organisations[i].Users[0].Email, Assert.Single(message.ToAddresses).Address);
            Assert.Equal(("noreply@localhost", "Security"), (Assert.Single(message.BccAddresses).Address, message.BccAddresses[0].Name));
            // The link carries the token stored on that organisation's login.
            Assert.Contains("http://localhost:5000/Account/ResetPassword?token=" + logins[i].PasswordResetToken, message.Content);
            // The message also gives the admin login name.
            Assert.Contains($"admin@{organisations[i].SafeIdSubdomain}.idservice.example", message.Content);
        }

        // "beta" was created above, and "delta" was not.
        Assert.True(await service.DoesSafeIdSubdomainExist("beta"));
        Assert.False(await service.DoesSafeIdSubdomainExist("delta"));
        // An empty subdomain is refused.
        Assert.Equal("Subdomain cannot be null or empty!", (await Assert.ThrowsAsync<ArgumentException>(() => service.DoesSafeIdSubdomainExist(""))).Message);
    }

    [Fact]
    public async Task OrganisationQueries()
    {
        // Two organisations, with three tokens in the first and one in the second.
        using var app = new TestApp();
        await AddOrganisation(app);
        await AddOrganisation(app, orgId: 2, subdomain: "two");
        await AddTokens(app, 1, 3);
        await AddTokens(app, 2, 1);
        var service = app.Get<IOrganisationService>();

        // Organisation 3 does not exist yet, and it counts 0 rather than throwing.
        Assert.Equal((3, 1, 0), (await service.NumberOfTokensInOrganisationTokenStores(1), await service.NumberOfTokensInOrganisationTokenStores(2),
            await service.NumberOfTokensInOrganisationTokenStores(3)));
        // A space in the subdomain is refused, and so is "@" on the next check, with the same
        // message.
        Assert.Equal("Subdomain cannot contains spaces or the @ character",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.DoesSafeIdSubdomainExist("a b"))).Message);
        Assert.Equal("Subdomain cannot contains spaces or the @ character",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.DoesSafeIdSubdomainExist("a@b"))).Message);

        // The flag is read once and then kept.
        Assert.Equal((true, false), (await service.CanManageOtherAuthenticationMethods(1), await service.CanManageOtherAuthenticationMethods(2)));
        // Clears the flag on organisation 1 in the stored row.
        var db = app.Db();
        (await db.Set<Organisation>().FindAsync(1))!.ManageOtherAuthenticationMethods = false;
        // The stored row now says no, yet the service still answers from the value it read before.
        await db.SaveChangesAsync();
        // The value read first is still returned.
        Assert.True(await service.CanManageOtherAuthenticationMethods(1));

        // Only organisations created before 5 December 2024, or of unknown age, may choose the new API.
        await app.Add(new Organisation("Old", 3, false, false, null, null, false, false, "uc", "cac", "old", true) { OrgId = 3, DateCreated = new DateTime(2024, 12, 4, 23, 59, 0, DateTimeKind.Utc) });
        // No creation date.
        await app.Add(new Organisation("Unknown", 4, false, false, null, null, false, false, "uc", "cac", "unknown", true) { OrgId = 4, DateCreated = null });
        // Created exactly at the cutoff.
        await app.Add(new Organisation("Cutoff", 5, false, false, null, null, false, false, "uc", "cac", "cutoff", true) { OrgId = 5, DateCreated = new DateTime(2024, 12, 5, 0, 0, 0, DateTimeKind.Utc) });
        // Only the organisation created exactly at the cutoff is refused, since it is not before
        // it.
        Assert.Equal((true, true, false), (await service.AllowUserToChooseUseNewApiOptionWhenCreatingAzureIds(3),
            await service.AllowUserToChooseUseNewApiOptionWhenCreatingAzureIds(4), await service.AllowUserToChooseUseNewApiOptionWhenCreatingAzureIds(5)));
        // An unknown organisation throws instead of returning false.
        Assert.Equal("Organisation not found!", (await Assert.ThrowsAsync<ArgumentException>(() => service.AllowUserToChooseUseNewApiOptionWhenCreatingAzureIds(99))).Message);
    }

    // ---------------------------------------------------------------- J24 service providers

    [Fact]
    public async Task J24_ServiceProviders()
    {
        // Creates three provider types over two applications, then checks the refused inputs.
        using var app = new TestApp();
        await AddOrganisation(app);
        var appIds = await AddApplications(app, "Portal", "VPN");
        var service = app.Get<IServiceProviderService>();

        // Unlike the other requests here, this request takes two constructor arguments. The name
        // is built from the type, for example "Eam SP".
        CreateServiceProviderRequest Request(ServiceProviderType type, int applicationId, string claim = TestApp.AllPermissions) =>
            new(ServiceType.AdminConsole, Admin) { OrgId = 1, Name = type + " SP", Description = "d", Type = type, ApplicationId = applicationId, PermissionsClaimValue = claim };

        var eam = await service.CreateServiceProvider(Request(ServiceProviderType.Eam, appIds[0]));
        var nps = await service.CreateServiceProvider(Request(ServiceProviderType.NpsExtensionClient, appIds[1]));
        // Two providers can point to the same application.
        var oidc = await service.CreateServiceProvider(Request(ServiceProviderType.Oidc, appIds[1]));

        var providers = await app.Db().Set<ServiceProvider>().OrderBy(x => x.ServiceProviderId).ToListAsync();
        Assert.Equal([eam.ServiceProviderGuid, nps.ServiceProviderGuid, oidc.ServiceProviderGuid], providers.Select(x => x.ServiceProviderGuid));
        // The stored subtype follows the ServiceProviderType of the request.
        Assert.Equal([typeof(EamServiceProvider), typeof(NpsExtensionClientServiceProvider), typeof(OidcServiceProvider)], providers.Select(x => x.GetType()));
        Assert.Equal([appIds[0], appIds[1], appIds[1]], providers.Select(x => x.ApplicationId));
        Assert.Equal(["Eam SP", "NpsExtensionClient SP", "Oidc SP"], providers.Select(x => x.Name));

        // An unknown application id is refused.
        Assert.Equal("Application not found", (await Assert.ThrowsAsync<ArgumentException>(() => service.CreateServiceProvider(Request(ServiceProviderType.Eam, 999)))).Message);
        // The AdminConsole type cannot be created through this call.
        Assert.Equal("Service provider type not supported",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.CreateServiceProvider(Request(ServiceProviderType.AdminConsole, appIds[0])))).Message);
        // A claim that lacks create permission is refused.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.CreateServiceProvider(Request(ServiceProviderType.Eam, appIds[0], "1/*~0/0/CR/APP")));
        // Only the three providers created first are stored.
        Assert.Equal(3, await app.Db().Set<ServiceProvider>().CountAsync());
    }

    // ---------------------------------------------------------------- J46 web workflow UI customisation

    private static CreateWebWorkflowUICustomisationRequest CustomisationCreate(string name, bool enabled, bool allApplications, params int[] applicationIds) =>
        new(ServiceType.AdminConsole, Admin, "1")
        {
            OrgId = 1, Name = name, Description = name, Enabled = enabled, AllApplications = allApplications, HtmlTitle = name + " title",
            Css = "body{}", AssignedApplicationIds = applicationIds.ToList(), PermissionsClaimValue = TestApp.AllPermissions,
        };

    /// <summary>
    /// Unlike GridCardUpdate, this leaves Css unset. The HTML title follows the name.
    /// </summary>
    private static UpdateWebWorkflowUICustomisationRequest CustomisationUpdate(int id, string name, bool enabled, bool allApplications, params int[] applicationIds) =>
        new(ServiceType.AdminConsole, Admin, "1")
        {
            WebWorkflowUICustomisationId = id, OrgId = 1, Name = name, Description = name, Enabled = enabled, AllApplications = allApplications,
            HtmlTitle = name + " title", AssignedApplicationIds = applicationIds.ToList(), PermissionsClaimValue = TestApp.AllPermissions,
        };

    /// <summary>
    /// A global design together with a design for two of the three applications.
    /// </summary>
    [Fact]
    public async Task J46_WebWorkflowUICustomisation()
    {
        using var app = new TestApp();
        await AddOrganisation(app);
        var appIds = await AddApplications(app, "Portal", "VPN", "Mail");
        var service = app.Get<IWebWorkflowUICustomisationService>();

        // Enabled, for all applications.
        await service.CreateWebWorkflowUICustomisation(CustomisationCreate("Global", true, true));
        await service.CreateWebWorkflowUICustomisation(CustomisationCreate("Portal look", true, false, appIds[0], appIds[1]));

        // An application that has its own design gets that design, not the global one.
        Assert.Equal("Portal look", (await service.GetWebWorkflowUICustomisation(appIds[0], 1))!.Name);
        Assert.Equal("Portal look", (await service.GetWebWorkflowUICustomisation(appIds[1], 1))!.Name);
        // Mail has no design of its own, so it gets the global one.
        Assert.Equal("Global", (await service.GetWebWorkflowUICustomisation(appIds[2], 1))!.Name);

        // The update moves the design from VPN to Mail; VPN falls back to the global design.
        var id = (await app.Db().Set<WebWorkflowUICustomisation>().SingleAsync(x => x.Name == "Portal look")).WebWorkflowUICustomisationId;
        // The applications are replaced: Portal and Mail, where before there were Portal and VPN.
        await service.UpdateWebWorkflowUICustomisation(CustomisationUpdate(id, "Portal look 2", true, false, appIds[0], appIds[2]));
        // Applications is included so that the new links can be read.
        var saved = await app.Db().Set<WebWorkflowUICustomisation>().Include(x => x.Applications).SingleAsync(x => x.WebWorkflowUICustomisationId == id);
        Assert.Equal(("Portal look 2", "Portal look 2 title"), (saved.Name, saved.HtmlTitle));
        // Sorted, since the order of the links is not fixed.
        Assert.Equal([appIds[0], appIds[2]], saved.Applications.Select(x => x.ApplicationId).Order());
        // VPN falls back to the global design.
        Assert.Equal("Global", (await service.GetWebWorkflowUICustomisation(appIds[1], 1))!.Name);
        // Mail now gets the updated design.
        Assert.Equal("Portal look 2", (await service.GetWebWorkflowUICustomisation(appIds[2], 1))!.Name);

        // A second enabled design for all applications.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => service.CreateWebWorkflowUICustomisation(CustomisationCreate("Global 2", true, true)));
        // Only one enabled design may cover all applications.
        Assert.Equal("A enabled customisation (Global) with All Applications set to true already exists", error.Message);
    }

    [Fact]
    public async Task WebWorkflowUICustomisationRules()
    {
        // Two organisations, with an application that belongs to the second.
        using var app = new TestApp();
        await AddOrganisation(app);
        await AddOrganisation(app, orgId: 2, subdomain: "other");
        var appIds = await AddApplications(app, "Portal", "VPN");
        // An application of organisation 2, used to test designs that cross organisations.
        var otherApp = await app.Add(new Application { OrgId = 2, ApplicationName = "Other", Description = "", Message = "" });
        var service = app.Get<IWebWorkflowUICustomisationService>();

        // Without any design there is nothing to return.
        Assert.Null(await service.GetWebWorkflowUICustomisation(appIds[0], 1));

        // An enabled design for Portal alone.
        await service.CreateWebWorkflowUICustomisation(CustomisationCreate("Portal look", true, false, appIds[0]));
        // Disabled designs may share an application and exist beside the one global design.
        await service.CreateWebWorkflowUICustomisation(CustomisationCreate("Draft", false, false, appIds[0]));
        // A disabled global design.
        await service.CreateWebWorkflowUICustomisation(CustomisationCreate("Global draft", false, true));
        // VPN has no design of its own, and the only global design is disabled, so it gets null.
        Assert.Null(await service.GetWebWorkflowUICustomisation(appIds[1], 1));

        // A second enabled design for Portal is refused as an authorisation failure, not an
        // ArgumentException.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.CreateWebWorkflowUICustomisation(CustomisationCreate("Second", true, false, appIds[0])));
        // An application of another organisation is refused.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.CreateWebWorkflowUICustomisation(CustomisationCreate("Foreign", true, false, otherApp.ApplicationId)));
        // The message names the application id that is not found.
        Assert.Equal("Application with ID 999 not found",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.CreateWebWorkflowUICustomisation(CustomisationCreate("Missing", true, false, 999)))).Message);
        var noPermission = CustomisationCreate("No", true, false);
        noPermission.PermissionsClaimValue = "1/*~0/0/CR/APP";
        // A claim that lacks create permission is refused.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.CreateWebWorkflowUICustomisation(noPermission));

        // Enabling the draft on the application that has an enabled design is refused; re-saving
        // the enabled design with its own application is not.
        var designs = await app.Db().Set<WebWorkflowUICustomisation>().ToDictionaryAsync(x => x.Name, x => x.WebWorkflowUICustomisationId);
        // Re-saving the enabled design with its own application passes.
        await service.UpdateWebWorkflowUICustomisation(CustomisationUpdate(designs["Portal look"], "Portal look", true, false, appIds[0]));
        // Enabling the draft on Portal clashes with the enabled design.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.UpdateWebWorkflowUICustomisation(CustomisationUpdate(designs["Draft"], "Draft", true, false, appIds[0])));
        // The application of the organisation that the request names, not the design's.
        var foreign = CustomisationUpdate(designs["Portal look"], "Portal look", true, false, otherApp.ApplicationId);
        // The request names organisation 2, which owns the application, while the design belongs
        // to organisation 1.
        foreign.OrgId = 2;
        // This mix of organisations is refused.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.UpdateWebWorkflowUICustomisation(foreign));
        // An unknown design id throws with its own message.
        Assert.Equal("Web Workflow UI Customisation not found!",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.UpdateWebWorkflowUICustomisation(CustomisationUpdate(999, "x", true, true)))).Message);

        // Turning the design into the global one drops its applications (a new scope, as the
        // refused update left its changes in the context of the first).
        service = InNewScope<IWebWorkflowUICustomisationService>(app);
        // With all applications set on, the design takes no application links.
        await service.UpdateWebWorkflowUICustomisation(CustomisationUpdate(designs["Portal look"], "Portal look", true, true));
        // Its links are gone.
        Assert.Empty((await app.Db().Set<WebWorkflowUICustomisation>().Include(x => x.Applications).SingleAsync(x => x.Name == "Portal look")).Applications);
        // VPN now gets this design as its global one.
        Assert.Equal("Portal look", (await service.GetWebWorkflowUICustomisation(appIds[1], 1))!.Name);
        // The disabled global draft cannot be enabled while the updated design is the enabled
        // global one.
        Assert.Equal("An enabled customisation (Portal look) with All Applications set to true already exists",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.UpdateWebWorkflowUICustomisation(CustomisationUpdate(designs["Global draft"], "Global draft", true, true)))).Message);
    }
}
