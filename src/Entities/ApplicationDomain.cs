namespace ApplicationCore.Entities;

/// <summary>
/// The link between an application and a domain, keyed by the pair.
/// </summary>
public class ApplicationDomain
{
    public int ApplicationId { get; set; }
    public Application Application { get; set; }
    public int DomainId { get; set; }
    public Domain Domain { get; set; }
}
