namespace ApplicationCore.Entities;

/// <summary>
/// Identity source for an Okta directory; its users, groups and factors are reached through IOktaService.
/// </summary>
public class OktaIdentitySource : IdentitySource
{
    private OktaIdentitySource()
    {
    }

    public OktaIdentitySource(string identitySourceName, int orgId,
        bool oneUserPerIdentitySourceToken, bool storeTokenAssignmentUpn,
        bool storeTokenAssignmentUserDisplayName,
        bool storeOperatorUpn, bool storeOperatorDisplayName) : base(identitySourceName, orgId,
        oneUserPerIdentitySourceToken, storeTokenAssignmentUpn, storeTokenAssignmentUserDisplayName,
        storeOperatorUpn, storeOperatorDisplayName)
    {
    }
}
