namespace ApplicationCore.Entities;

/// <summary>
/// A code that lets a user register the token with SerialNumber; at most one per identity source,
/// user and serial number. It no longer counts after ExpiryDate (UTC).
/// </summary>
public class TokenAuthorisationCode
{
    public int TokenAuthorisationCodeId { get; set; }

    public int OrgId { get; set; }

    public int IdentitySourceId { get; set; }

    public string UserUuid { get; set; }

    public string SerialNumber { get; set; }

    public string Code { get; set; }

    public DateTime ExpiryDate { get; set; }
}
