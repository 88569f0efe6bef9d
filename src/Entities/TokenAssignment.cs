using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

/// <summary>
/// Links a token to a user (IdentitySourceUserUuid) of an identity source.
/// </summary>
public class TokenAssignment
{
    public int TokenAssignmentId { get; set; }
    public int OrgId { get; set; }
    public int IdentitySourceId { get; set; }
    public string IdentitySourceUserUuid { get; set; }
    public int TokenId { get; set; }
    public Token Token { get; set; }
    public TokenProductType TokenProductType { get; set; }

    /// <summary>
    /// Id of the token at the external system (e.g. the FIDO credential id), when it has one.
    /// </summary>
    public string ExternalTokenId { get; set; }
    public bool Activated { get; set; }
    public string ActivationCode { get; set; }

    /// <summary>
    /// True when the assignment was taken outside the identity source's own token update.
    /// </summary>
    public bool AlternativeAssignmentProcess { get; set; }
    public string Upn { get; set; }
    public string UserDisplayName { get; set; }
    public string Pin { get; set; }
    public DateTime? PinSetDate { get; set; }
    public bool PinChangeAtNextLogin { get; set; }
}
