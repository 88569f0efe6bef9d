namespace ApplicationCore.Entities;

/// <summary>
/// The organisation's own directory, whose users are the local User records.
/// </summary>
public class LocalIdentitySource : IdentitySource
{
    private LocalIdentitySource()
    {
    }

    public LocalIdentitySource(string identitySourceName, Organisation organisation, bool oneUserPerIdentitySourceToken)
        : base(identitySourceName, organisation.OrgId, oneUserPerIdentitySourceToken, false, false, false, false)
    {
        Organisation = organisation;
    }
}
