// Stand-in for Entra's older hardware OATH token API (users addressed by UPN, calls made on behalf
// of a signed-in user): assigns, activates, resyncs and unassigns the tokens of the in-memory
// tenants of AzureTenants, uploading a token the tenant does not hold yet. Bulk calls report
// progress through OnTaskProgress.
using ApplicationCore.Entities;
using ApplicationCore.Exceptions;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace Stubs;

public class AzureADTokenService : AzureTokenServiceBase, IAzureADTokenService
{
    public AzureADTokenService(AzureTenants tenants) : base(tenants)
    {
    }

    protected override AzureAdUser UserOf(AzureTenants.Tenant tenant, BulkTokenRequest request) =>
        tenant.FindUser(request.Upn);

    public Task<AzureAdActivateTokenResult> ActivateToken(AzureAdIdentitySource azureAdIdentitySource, string upn, OathOtpToken oathOtpToken, TokenBatch tokenBatch, int? timeSkew, string userIdMakingRequest, int? azureKeyVaultId) =>
        Activate(azureAdIdentitySource, upn, oathOtpToken, timeSkew);

    public Task<List<BulkTokenActionResult>> ActivateTokens(AzureAdIdentitySource azureAdIdentitySource, List<BulkTokenRequest> bulkTokenRequests, string userIdMakingRequest, int? AzureKeyVaultId) =>
        ActivateAll(azureAdIdentitySource, bulkTokenRequests);

    public Task<List<BulkTokenActionResult>> AssignTokens(AzureAdIdentitySource azureAdIdentitySource, List<BulkTokenRequest> bulkTokenRequests, bool activateTokens, string userIdMakingRequest, int? azureKeyVaultId) =>
        AssignAll(azureAdIdentitySource, bulkTokenRequests, activateTokens);

    public Task<AzureAdAssignTokenResult> AssignToken(AzureAdIdentitySource azureAdIdentitySource, string upn, OathOtpToken oathOtpToken, bool activateToken, TokenBatch tokenBatch, int? timeSkew, string userIdMakingRequest, int? azureKeyVaultId) =>
        Assign(azureAdIdentitySource, upn, oathOtpToken, activateToken, timeSkew);

    public Task UnassignToken(AzureAdIdentitySource azureADIdentitySource, string upn, string serialNumber, string userIdMakingRequest, int? AzureKeyVaultId)
    {
        var tenant = Tenants.For(azureADIdentitySource);
        if (!tenant.UnassignToken(tenant.RequireUser(upn), serialNumber))
        {
            throw new AzureException("ResourceNotFound", $"Token {serialNumber} is not assigned to user {upn}");
        }

        return Task.CompletedTask;
    }

    public Task<List<BulkTokenActionResult>> UnassignTokens(AzureAdIdentitySource azureADIdentitySource, List<BulkTokenRequest> bulkTokenRequests, string userIdMakingRequest, int? azureKeyVaultId) =>
        UnassignAll(azureADIdentitySource, bulkTokenRequests);

    /// <summary>
    /// Empty for a UPN of no user.
    /// </summary>
    public Task<List<AzureToken>> GetAdUserTokens(AzureAdIdentitySource azureADIdentitySource, string upn, string userIdMakingRequest, int? AzureKeyVaultId)
    {
        var tenant = Tenants.For(azureADIdentitySource);
        var user = tenant.FindUser(upn);
        return Task.FromResult(user == null
            ? new List<AzureToken>()
            : tenant.TokensOf(user).Select(t => new AzureToken
            {
                DisplayName = user.DisplayName, Enabled = t.Enabled, Manufacturer = t.Manufacturer, Model = t.Model,
                OathId = t.Id, ObjectId = t.Id, SerialNumber = t.SerialNumber, TimeInterval = t.TimeInterval,
                Upn = user.Upn
            }).ToList());
    }

    /// <summary>
    /// Throws NotImplementedException in this stub, whereas the interface returns a page of the
    /// tenant's tokens; no filtering or paging happens here.
    /// </summary>
    public Task<AzureTokensPage> GetAzureTokens(AzureAdIdentitySource azureAdIdentitySource, string upnFilter, string activationFilter, string userIdMakingRequest, int? AzureKeyVaultId, string skipToken) => throw new NotImplementedException();

    public Task BulkUnassignAllUserTokens(AzureAdIdentitySource azureADIdentitySource, List<string> upns, string userIdMakingRequest, int? AzureKeyVaultId) =>
        UnassignAllTokensOf(azureADIdentitySource, upns);

    public Task<List<AzureDownloadToken>> DownloadTokens(AzureAdIdentitySource azureAdIdentitySource, string userIdMakingRequest, int? azureKeyVaultId) =>
        AssignedTokens(azureAdIdentitySource);

    /// <summary>
    /// Takes the token's drift from the request's OathOtpToken.
    /// </summary>
    public Task<List<BulkTokenActionResult>> ResyncTokens(AzureAdIdentitySource azureAdIdentitySource, List<BulkTokenRequest> bulkTokenRequests, string userIdMakingRequest, int? azureKeyVaultId)
    {
        var tenant = Tenants.For(azureAdIdentitySource);
        return Task.FromResult(ForEach(bulkTokenRequests, "Resynced token", request =>
        {
            var user = UserOf(tenant, request);
            var token = user == null ? null : tenant.TokensOf(user).FirstOrDefault(t => t.SerialNumber == SerialOf(request));
            if (token == null)
            {
                return new BulkTokenActionResult(request, user == null ? "User not found in Azure" : "Token not assigned to user in Azure", null, false);
            }

            token.TimeSkew = request.OathOtpToken?.TimeSkewOrCounter ?? token.TimeSkew;
            return new BulkTokenActionResult(request);
        }));
    }
}
