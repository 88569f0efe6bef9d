namespace ApplicationCore.Entities;

/// <summary>
/// Identity source for a Salesforce org; its users and tokens are reached through ISalesForceService.
/// </summary>
public class SalesForceIdentitySource : IdentitySource
{
    private SalesForceIdentitySource()
    {
    }

    public SalesForceIdentitySource(string identitySourceName, int orgId,
        bool oneUserPerIdentitySourceToken, bool storeTokenAssignmentUpn,
        bool storeTokenAssignmentUserDisplayName,
        bool storeOperatorUpn, bool storeOperatorDisplayName) : base(identitySourceName, orgId,
        oneUserPerIdentitySourceToken, storeTokenAssignmentUpn, storeTokenAssignmentUserDisplayName,
        storeOperatorUpn, storeOperatorDisplayName)
    {
    }
}
