namespace ApplicationCore.Entities;

/// <summary>
/// A provider that signs in users of an organisation's domains, optionally tied to one of its
/// identity sources.
/// </summary>
public class IdentityProvider
{
    public int IdentityProviderId { get; set; }
    public int OrgId { get; set; }
    public Organisation Organisation { get; set; }
    public int? IdentitySourceId { get; set; }
    public List<Domain> Domains { get; set; }
}
