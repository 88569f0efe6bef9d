using ApplicationCore.Authorization;
using ApplicationCore.Interfaces;

namespace ApplicationCore.Entities;

/// <summary>
/// A user record of an organisation: a local user, or an operator from a directory who holds roles.
/// </summary>
public class User : IObjectAuthPropertyCheck
{
    private User()
    {
    }

    /// <summary>
    /// The default admin user, created with its organisation.
    /// </summary>
    public User(string firstName, string lastName, string email, string mobileNumber, Organisation organisation)
    {
        FirstName = firstName;
        LastName = lastName;
        Email = email;
        MobileNumber = mobileNumber;
        Organisation = organisation;
        DefaultUser = true;
    }

    /// <summary>
    /// A local user.
    /// </summary>
    public User(string firstName, string lastName, string email, string mobileNumber, int orgId, bool defaultUser,
        bool userDisabled, bool useWebWorkflow, string userName)
    {
        FirstName = firstName;
        LastName = lastName;
        Email = email;
        MobileNumber = mobileNumber;
        OrgId = orgId;
        DefaultUser = defaultUser;
        UserDisabled = userDisabled;
        UseWebWorkflow = useWebWorkflow;
        UserName = userName;
    }

    /// <summary>
    /// A user from a directory, with its identity there.
    /// </summary>
    public User(string firstName, string lastName, string email, string mobileNumber, int orgId,
        UserIdentity userIdentity, bool defaultUser, string displayName, string upn)
    {
        FirstName = firstName;
        LastName = lastName;
        Email = email;
        MobileNumber = mobileNumber;
        OrgId = orgId;
        UserIdentities = new List<UserIdentity> { userIdentity };
        DefaultUser = defaultUser;
        DisplayName = displayName;
        Upn = upn;
    }

    public int UserId { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string Email { get; set; }

    public string MobileNumber { get; set; }

    /// <summary>
    /// The local sign-in name, null for users who cannot sign in locally.
    /// </summary>
    public string UserName { get; set; }

    public string DisplayName { get; set; }

    /// <summary>
    /// The directory UPN, kept only when the directory stores operator UPNs. Not a sign-in name.
    /// </summary>
    public string Upn { get; set; }

    public int OrgId { get; set; }

    public Organisation Organisation { get; set; }

    /// <summary>
    /// The organisation's default admin: it cannot be deleted and its roles cannot be changed.
    /// </summary>
    public bool DefaultUser { get; set; }

    public bool LiveView { get; set; }

    public bool UserDisabled { get; set; }

    public bool UseWebWorkflow { get; set; }

    public List<Role> Roles { get; set; }

    public List<UserIdentity> UserIdentities { get; set; }

    public List<Token> Tokens { get; set; }

    /// <summary>
    /// A local user is in scope through the system wildcard "*", or through IDS "0" (every
    /// directory) or "-1" (the local directory), as in PermissionsHelper.CanUserOperateUserResource.
    /// </summary>
    public Task<bool> IsObjectWithinPermissionScope(List<PermissionScope> permissionScopes)
    {
        return Task.FromResult(permissionScopes
            .Where(ps => ps.ScopeComponents.Count == 1)
            .Any(ps => ps.FirstComponentCovers(ScopeTypes.IdentitySource, "-1")));
    }

    public string GetAuthObjectId()
    {
        return UserId.ToString();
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
