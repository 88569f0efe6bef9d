/*
 * Builds the EF Core model for SQLite in a fixed order. Each listed type is registered, and then
 * keys, relations and collations are added. The organisation loop and the collation loop read
 * Model.GetEntityTypes, so they see only types registered before them. The NOCASE loop runs after
 * all relations, so it also reaches properties that those relations added. The seeders' rows are
 * added last, as seed data of the model.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Common.Data;
using ApplicationCore.Common.Extensions;
using ApplicationCore.Common.Interfaces;
using ApplicationCore.Entities;
using Microsoft.EntityFrameworkCore;

namespace Web;

/// <summary>
/// The program's database. Entities get keys and relations by EF Core's conventions; the
/// configuration below is only for what a convention can't find.
/// </summary>
public class SecurityDbContext : BaseDBContext
{
    /// <summary>
    /// Derived types are listed with their base types, for example OathOtpToken with Token, so EF
    /// maps them as one hierarchy.
    /// </summary>
    private static readonly Type[] EntityTypes =
    [
        typeof(ActivityLog), typeof(Agent), typeof(NpsExtensionAgent), typeof(SafeIdProvisioningServiceAgent),
        typeof(Application), typeof(ApplicationDomain), typeof(AuthenticationWorkflow), typeof(AuthenticationWorkflowStep),
        typeof(AzureKeyVault), typeof(AzureMultitenantRegistration), typeof(ConditionalAccessPolicyGroupAssignment),
        typeof(ConditionalAccessPolicyUserAssignment), typeof(Contact), typeof(CounterOrganisation), typeof(Domain),
        typeof(FidoTokenAssignmentPin), typeof(Group), typeof(GroupMembershipUpdateSubscription), typeof(IdentityProvider),
        typeof(OpendIdIdentityProvider), typeof(IdentitySource), typeof(AzureAdIdentitySource), typeof(LocalIdentitySource),
        typeof(OktaIdentitySource), typeof(SalesForceIdentitySource), typeof(IdentitySourceGroupMember),
        typeof(IdentitySourceUserSubscription), typeof(License), typeof(LicenseAssignmentPolicyGroupAssignment),
        typeof(Organisation), typeof(OrganisationCertificate), typeof(Permission), typeof(Policy),
        typeof(ConditionalAccessPolicy), typeof(LicenseAssignmentPolicy), typeof(OtpTokenPolicy), typeof(PinPolicy),
        typeof(RfidTokenPolicy), typeof(GridCardTokenPolicy), typeof(DeviceFingerprintTokenPolicy), typeof(FidoTokenPolicy),
        typeof(TokenActivationPolicy), typeof(PushAuthenticationPolicy), typeof(UserPasswordPolicy), typeof(Role),
        typeof(ApplicationCore.Entities.ServiceProvider), typeof(EamServiceProvider), typeof(OidcServiceProvider),
        typeof(NpsExtensionClientServiceProvider), typeof(ServiceProviderAgent), typeof(ServiceProviderAttribute),
        typeof(SystemCertificate), typeof(SystemKeyPair), typeof(Token), typeof(OathOtpToken), typeof(RfidToken),
        typeof(GridCardToken), typeof(DeviceFingerprintToken), typeof(FidoToken), typeof(TokenAssignment),
        typeof(TokenAuthorisationCode), typeof(TokenBatch), typeof(TokenCondition), typeof(TokenNote), typeof(TokenProduct),
        typeof(OathOtpTokenProduct), typeof(RfidTokenProduct), typeof(GridCardTokenProduct),
        typeof(DeviceFingerprintTokenProduct), typeof(FidoTokenProduct), typeof(TokenProfile), typeof(TokenStore),
        typeof(User), typeof(UserIdentity), typeof(UserMfaLicenseAssignment), typeof(UserToken),
        typeof(WebWorkflowUICustomisation), typeof(UserLogin)
    ];

    public SecurityDbContext(DbContextOptions<SecurityDbContext> options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        foreach (var type in EntityTypes)
        {
            // Registration comes first because the loops below read the model's entity types.
            modelBuilder.Entity(type);
        }
        // Scope is stored as the string that PermissionsHelper gives and read back through the
        // matching helper.
        modelBuilder.Entity<Permission>().Property(x => x.Scope).HasConversion(
            scope => PermissionsHelper.GetScopeStringFromPermissionScope(scope),
            scopeString => PermissionsHelper.GetPermissionScopeFromScopeString(scopeString));

        // Keys that are not named Id or <type>Id.
        modelBuilder.Entity<Organisation>().HasKey(x => x.OrgId);
        // GroupId is both the key and the foreign key of the one-to-one link to Group configured
        // below, so a group has at most one subscription.
        modelBuilder.Entity<GroupMembershipUpdateSubscription>().HasKey(x => x.GroupId);
        // The pair is unique, so a user is a member at most once per subscription;
        // DeleteIdentitySourceGroupMember filters on both parts.
        modelBuilder.Entity<IdentitySourceGroupMember>().HasKey(x => new { x.GroupMembershipUpdateSubscriptionId, x.UserUuid });
        modelBuilder.Entity<ConditionalAccessPolicyUserAssignment>().HasKey(x => new { x.ConditionalAccessPolicyId, x.IdentitySourceId, x.Identifier });
        modelBuilder.Entity<ConditionalAccessPolicyGroupAssignment>().HasKey(x => new { x.ConditionalAccessPolicyId, x.IdentitySourceId, x.Identifier });

        // An organisation's rows point at it through OrgId.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes().Where(x => x.BaseType == null && x.ClrType != typeof(Organisation)).ToList())
        {
            // Only root types are visited, so derived types share the relation of their root.
            var type = entityType.ClrType;
            // inverse is Organisation's property typed exactly List<type>, for example a
            // List<User>; a property of another collection type is not matched.
            var inverse = typeof(Organisation).GetProperties().FirstOrDefault(x => x.PropertyType == typeof(List<>).MakeGenericType(type));
            var navigation = type.GetProperty(nameof(User.Organisation))?.PropertyType == typeof(Organisation) ? nameof(User.Organisation) : null;
            // A type needs an OrgId property and at least one navigation; a type with OrgId but
            // neither navigation keeps the convention's mapping.
            if (type.GetProperty(nameof(User.OrgId)) != null && (inverse != null || navigation != null))
            {
                // A null name on either side makes that side of the relation have no navigation.
                modelBuilder.Entity(type).HasOne(typeof(Organisation), navigation).WithMany(inverse?.Name).HasForeignKey(nameof(User.OrgId));
            }
        }

        // Joins that a convention can't find.
        modelBuilder.Entity<Application>().HasMany(x => x.Domains).WithMany(x => x.Applications).UsingEntity<ApplicationDomain>();
        modelBuilder.Entity<Agent>().HasMany(x => x.ServiceProviders).WithMany(x => x.Agents).UsingEntity<ServiceProviderAgent>();
        modelBuilder.Entity<User>().HasMany(x => x.Tokens).WithMany(x => x.Users).UsingEntity<UserToken>();
        // WithMany without an argument leaves Role with no inverse collection; EF creates the join
        // table itself.
        modelBuilder.Entity<Group>().HasMany(x => x.Roles).WithMany();
        modelBuilder.Entity<Group>().HasOne(x => x.MembershipSubscription).WithOne(x => x.Group).HasForeignKey<GroupMembershipUpdateSubscription>(x => x.GroupId);
        modelBuilder.Entity<ConditionalAccessPolicy>().HasMany(x => x.Applications).WithMany();
        modelBuilder.Entity<LicenseAssignmentPolicy>().HasMany(x => x.Licenses).WithMany();
        // The foreign key is a shadow property on IdentitySource, so the subscription row is
        // referenced from the identity source side.
        modelBuilder.Entity<IdentitySource>().HasOne(x => x.UserSubscription).WithOne().HasForeignKey<IdentitySource>("IdentitySourceUserSubscriptionId");
        modelBuilder.Entity<AzureKeyVault>().HasOne(x => x.OpendIdIdentityProvider).WithMany().HasForeignKey(x => x.IdentityProviderId);
        // UserLogin has no navigation to User; deleting a user deletes the user's logins.
        modelBuilder.Entity<UserLogin>().HasOne<User>().WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Cascade);
        // IsRequired makes every group assignment belong to a license assignment policy.
        modelBuilder.Entity<LicenseAssignmentPolicy>().HasMany(x => x.GroupAssignments).WithOne().IsRequired();

        // The services compare names, UPNs and domains regardless of case, as the database does.
        foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(x => x.GetDeclaredProperties()).Where(x => x.ClrType == typeof(string)))
        {
            // NOCASE is SQLite's collation that folds only ASCII letters. Comparisons, ordering
            // and unique indexes on these columns therefore treat "A" and "a" as equal, but not
            // accented letters.
            property.SetCollation("NOCASE");
        }

        // The seeders add their rows to the model as seed data, which EnsureCreated writes when it
        // creates the database.
        modelBuilder.DbSeed(new List<IDBSeeder> { new DeviceFingerprintKeyPairSeeder() });
    }
}
