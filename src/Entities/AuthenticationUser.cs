using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

/// <summary>
/// The user being signed in, as found in the identity source of the application's domains; kept in
/// the session, not stored in the database.
/// </summary>
public class AuthenticationUser
{
    public int OrgId { get; set; }
    public int IdentitySourceId { get; set; }
    public IdentitySourceType IdentitySourceType { get; set; }

    /// <summary>
    /// The user's id in its identity source (the object id for Entra, the user id for local users).
    /// </summary>
    public string Uuid { get; set; }

    public string Upn { get; set; }
    public string DisplayName { get; set; }
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
}
