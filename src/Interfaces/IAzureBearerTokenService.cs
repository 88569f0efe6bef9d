/*
 * Declares bearer token acquisition for token-assignment work on a chosen AzureResource, and three
 * global-admin access tests: by user name and password, by stored identity source, or by
 * certificate thumbprint. It also declares creating a certificate for an access user and looking
 * up a tenant id from a domain or a certificate.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Results;
using System.Threading.Tasks;

namespace ApplicationCore.Interfaces;

public interface IAzureBearerTokenService
{
    Task<string> FetchBearerTokenForTokenAssignment(AzureAdIdentitySource azureAdIdentitySource, string userId, int? AzureKeyVaultId, AzureResource azureResource);

    /// <summary>
    /// Returns no value, whereas FetchBearerTokenForTokenAssignment returns the token string.
    /// </summary>
    Task GetNewTokensForTokenAssignment(AzureAdIdentitySource azureAdIdentitySource, string userId, int? AzureKeyVaultId, AzureResource azureResource);

    /// <summary>
    /// tenant defaults to null, so callers may omit it.
    /// </summary>
    Task<AzureGlobalAdminTestResult> TestGlobalAdminAccount(string userName, string password, EntraCloudType entraCloudType, string tenant = null);

    Task<AzureGlobalAdminTestResult> TestGlobalAdminAccount(AzureAdIdentitySource azureAdIdentitySource, string userId, int? AzureKeyVaultId);

    Task<AzureGlobalAdminTestResult> TestGlobalAdminAccount(int orgId, string tenantId, string certificateThumbprint);

    Task<CreateCertificateForAccessUserResult> CreateCertificateForAccessUserAndGetCaCertBytes(int orgId, string userName);

    Task<string> GetTenantIdFromDomain(string domain);

    Task<string> GetTenantIdFromCertificate(int orgId, string certificateThumbprint);
}
