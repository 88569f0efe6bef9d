namespace ApplicationCore.Entities;

/// <summary>
/// Links a user record to its account in one directory.
/// </summary>
public class UserIdentity
{
    public int UserIdentityId { get; set; }

    public int UserId { get; set; }

    public User User { get; set; }

    public int IdentitySourceId { get; set; }

    public IdentitySource IdentitySource { get; set; }

    public string UserPrincipalName { get; set; }

    /// <summary>
    /// The account's id in the directory.
    /// </summary>
    public string IdentityUUID { get; set; }

    public List<Token> Tokens { get; set; }
}
