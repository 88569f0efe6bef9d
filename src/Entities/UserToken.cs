namespace ApplicationCore.Entities;

/// <summary>
/// Links a user to a token; keyed by UserId and TokenId together.
/// </summary>
public class UserToken
{
    public int UserId { get; set; }

    public User User { get; set; }

    public int TokenId { get; set; }

    public Token Token { get; set; }
}
