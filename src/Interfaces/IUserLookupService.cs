using ApplicationCore.Entities;

namespace ApplicationCore.Interfaces;

/// <summary>
/// Looks up users for authentication and for the admin console.
/// </summary>
public interface IUserLookupService
{
    /// <summary>
    /// Provides lookup to see if a user exists in the SafeID Database
    /// </summary>
    /// <param name="applicationId">ApplicationId of the calling application should be in the request cert</param>
    /// <param name="identifier">e.g. a users email address, UPN, SAMAccountname</param>
    /// <returns>
    /// Should just return the basic user
    /// Later versions could return lists of settings e.g. Token assignments, pin retry etc
    /// </returns>
    Task<AuthenticationUser> UserLookup(int applicationId, string identifier, List<ServiceProviderAttribute> serviceProviderAttributes);

    /// <summary>
    /// Provides lookup to see if a user exists in the SafeID Database based on AzureAD configuration in EAM
    /// </summary>
    /// <param name="orgId">SafeID OrgId</param>
    /// <param name="tenantId">AzureAD Tenant Id</param>
    /// <param name="oid">AzureAD User's oid</param>
    /// <returns>
    /// Should just return the basic user
    /// Later versions could return lists of settings e.g. Token assignments, pin retry etc
    /// </returns>
    Task<AuthenticationUser> EamUserLookup(int applicationId, int orgId, string tenantId, string oid);

    /// <summary>
    /// Provides lookup to see if a user exists in the SafeID Database
    /// </summary>
    /// <param name="identifier">e.g. a users email address, UPN, SAMAccountname</param>
    /// <returns>
    /// Should just return the basic user
    /// Later versions could return lists of settings e.g. Token assignments, pin retry etc
    /// </returns>
    Task<AuthenticationUser> AdminConsoleUserLookup(string identifier);
}
