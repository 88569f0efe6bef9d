// Stand-in for Entra's newer hardware OATH token API (Graph's hardwareOathDevices, users addressed
// by object id or UPN): assigns, activates, unassigns and deletes the tokens of the in-memory
// tenants of AzureTenants, uploading a token the tenant does not hold yet. Bulk calls report
// progress through OnTaskProgress.
using ApplicationCore.Entities;
using ApplicationCore.Exceptions;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace Stubs;

public class AzureAdV2TokenService : AzureTokenServiceBase, IAzureAdV2TokenService
{
    public AzureAdV2TokenService(AzureTenants tenants) : base(tenants)
    {
    }

    /// <summary>
    /// A bulk request names its user by UUID, or else by UPN.
    /// </summary>
    protected override AzureAdUser UserOf(AzureTenants.Tenant tenant, BulkTokenRequest request) =>
        tenant.FindUser(request.UUID ?? request.Upn);

    public Task<AzureAdActivateTokenResult> ActivateToken(AzureAdIdentitySource azureAdIdentitySource, string userUuid, OathOtpToken oathOtpToken, TokenBatch tokenBatch, int? timeSkew) =>
        Activate(azureAdIdentitySource, userUuid, oathOtpToken, timeSkew);

    public Task<List<BulkTokenActionResult>> ActivateTokens(AzureAdIdentitySource azureAdIdentitySource, List<BulkTokenRequest> bulkTokenRequests) =>
        ActivateAll(azureAdIdentitySource, bulkTokenRequests);

    public Task<AzureAdAssignTokenResult> AssignToken(AzureAdIdentitySource azureAdIdentitySource, string userUuid, OathOtpToken oathOtpToken, bool activate, TokenBatch tokenBatch, int? timeSkew) =>
        Assign(azureAdIdentitySource, userUuid, oathOtpToken, activate, timeSkew);

    public Task<List<BulkTokenActionResult>> AssignTokens(AzureAdIdentitySource azureAdIdentitySource, List<BulkTokenRequest> bulkTokenRequests, bool activateTokens) =>
        AssignAll(azureAdIdentitySource, bulkTokenRequests, activateTokens);

    /// <summary>
    /// The token is found by serial number; the tenant knows nothing of the local token id.
    /// </summary>
    public Task DeleteToken(AzureAdIdentitySource azureAdIdentitySource, int tokenId, string serialNumber)
    {
        var tenant = Tenants.For(azureAdIdentitySource);
        var token = tenant.Tokens.FirstOrDefault(t => t.SerialNumber == serialNumber)
                    ?? throw new AzureException("ResourceNotFound", $"Token {serialNumber} not found");
        tenant.Tokens.Remove(token);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The token is found by serial number; the tenant knows nothing of the local token id.
    /// </summary>
    public Task UnassignToken(AzureAdIdentitySource azureAdIdentitySource, string userIdentifier, int? tokenId, string serialNumber)
    {
        var tenant = Tenants.For(azureAdIdentitySource);
        if (!tenant.UnassignToken(tenant.RequireUser(userIdentifier), serialNumber))
        {
            throw new AzureException("ResourceNotFound", $"Token {serialNumber} is not assigned to user {userIdentifier}");
        }

        return Task.CompletedTask;
    }

    public Task<List<BulkTokenActionResult>> UnassignTokens(AzureAdIdentitySource azureAdIdentitySource, List<BulkTokenRequest> bulkTokenRequests) =>
        UnassignAll(azureAdIdentitySource, bulkTokenRequests);

    public Task<bool> IsTokenAssignedToUser(AzureAdIdentitySource azureAdIdentitySource, string userIdentifier, string serialNumber)
    {
        var tenant = Tenants.For(azureAdIdentitySource);
        var user = tenant.FindUser(userIdentifier);
        return Task.FromResult(user != null && tenant.TokensOf(user).Any(t => t.SerialNumber == serialNumber));
    }

    public Task<List<AzureToken>> GetAdUserTokens(AzureAdIdentitySource azureAdIdentitySource, string userIdentifier) => throw new NotImplementedException();

    public Task<AzureTokensPage> GetAzureTokens(AzureAdIdentitySource azureAdIdentitySource, string upnFilter, bool? activated, string skipToken) => throw new NotImplementedException();

    public Task BulkUnassignAllUserTokens(AzureAdIdentitySource azureADIdentitySource, List<string> upns) =>
        UnassignAllTokensOf(azureADIdentitySource, upns);

    public Task<List<AzureDownloadToken>> DownloadTokens(AzureAdIdentitySource azureAdIdentitySource) =>
        AssignedTokens(azureAdIdentitySource);

    public Task<Dictionary<string, string>> GetTokenIdBySerialNumberMap(AzureAdIdentitySource azureAdIdentitySource)
    {
        var map = new Dictionary<string, string>();
        foreach (var token in Tenants.For(azureAdIdentitySource).Tokens)
        {
            map[token.SerialNumber] = token.Id;
        }

        return Task.FromResult(map);
    }

    /// <summary>
    /// Same as AssignToken; the map only spares the real service a lookup per token.
    /// </summary>
    public Task<AzureAdAssignTokenResult> AssignTokenMigrationVersion(Dictionary<string, string> tokenIdBySerialNumberMap, AzureAdIdentitySource azureAdIdentitySource, string userUuid, OathOtpToken oathOtpToken, bool activate, TokenBatch tokenBatch, int? timeSkew) =>
        AssignToken(azureAdIdentitySource, userUuid, oathOtpToken, activate, tokenBatch, timeSkew);
}
