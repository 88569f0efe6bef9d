namespace ApplicationCore.Entities;

public class TokenProfile
{
    public int TokenProfileId { get; set; }

    public int OrgId { get; set; }

    public int TokenProductId { get; set; }

    public TokenProduct TokenProduct { get; set; }

    /// <summary>
    /// Not nullable, so every profile belongs to exactly one identity source.
    /// </summary>
    public int IdentitySourceId { get; set; }

    public IdentitySource IdentitySource { get; set; }
}
