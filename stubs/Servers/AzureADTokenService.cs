// Stand-in for Entra's older hardware OATH token API (users addressed by UPN, calls made on behalf
// of a signed-in user): assigns, activates, resyncs and unassigns the tokens of the in-memory
// tenants of AzureTenants, uploading a token the tenant does not hold yet. Bulk calls report
// progress through OnTaskProgress.
using ApplicationCore.Entities;
using ApplicationCore.EventArguments;
using ApplicationCore.Exceptions;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace Stubs;

public class AzureADTokenService : IAzureADTokenService
{
    private readonly AzureTenants _tenants;

    public AzureADTokenService(AzureTenants tenants)
    {
        _tenants = tenants;
    }

    public event EventHandler<ProgressEventArgs> OnTaskProgress;

    private void Report(string message)
    {
        OnTaskProgress?.Invoke(this, new ProgressEventArgs { Finished = false, Message = message });
    }

    private static string SerialOf(BulkTokenRequest request) =>
        request.OathOtpToken?.SerialNumber ?? request.SerialNumber ?? request.TokenAssignment?.Token?.SerialNumber;

    private List<BulkTokenActionResult> ForEach(List<BulkTokenRequest> requests, string action,
        Func<BulkTokenRequest, BulkTokenActionResult> act)
    {
        var results = new List<BulkTokenActionResult>();
        foreach (var request in requests)
        {
            results.Add(act(request));
            Report($"{action} {results.Count} of {requests.Count}");
        }

        return results;
    }

    public Task<AzureAdActivateTokenResult> ActivateToken(AzureAdIdentitySource azureAdIdentitySource, string upn, OathOtpToken oathOtpToken, TokenBatch tokenBatch, int? timeSkew, string userIdMakingRequest, int? azureKeyVaultId)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        var user = tenant.FindUser(upn);
        Report($"Activating token {oathOtpToken.SerialNumber}");
        var error = user == null
            ? $"User {upn} not found"
            : tenant.ActivateToken(user, oathOtpToken.SerialNumber, oathOtpToken.Secret, timeSkew);
        return Task.FromResult(new AzureAdActivateTokenResult { Error = error, ActivationError = error != null });
    }

    public Task<List<BulkTokenActionResult>> ActivateTokens(AzureAdIdentitySource azureAdIdentitySource, List<BulkTokenRequest> bulkTokenRequests, string userIdMakingRequest, int? AzureKeyVaultId)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        return Task.FromResult(ForEach(bulkTokenRequests, "Activated token", request =>
        {
            var user = tenant.FindUser(request.Upn);
            var error = user == null
                ? "User not found in Azure"
                : tenant.ActivateToken(user, SerialOf(request), request.OathOtpToken?.Secret, null);
            return new BulkTokenActionResult(request, error, null, error != null);
        }));
    }

    /// <summary>
    /// A failed activation leaves the token assigned: the result has the warning and
    /// ActivationError, but no error.
    /// </summary>
    public Task<List<BulkTokenActionResult>> AssignTokens(AzureAdIdentitySource azureAdIdentitySource, List<BulkTokenRequest> bulkTokenRequests, bool activateTokens, string userIdMakingRequest, int? azureKeyVaultId)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        return Task.FromResult(ForEach(bulkTokenRequests, "Assigned token", request =>
        {
            var user = tenant.FindUser(request.Upn);
            var error = user == null ? "User not found in Azure" : tenant.AssignToken(user, request.OathOtpToken, null);
            var warning = error == null && activateTokens
                ? tenant.ActivateToken(user, SerialOf(request), request.OathOtpToken.Secret, null)
                : null;
            return new BulkTokenActionResult(request, error, warning, warning != null);
        }));
    }

    /// <summary>
    /// A failed activation leaves the token assigned: Error stays null and ActivationError is set.
    /// </summary>
    public Task<AzureAdAssignTokenResult> AssignToken(AzureAdIdentitySource azureAdIdentitySource, string upn, OathOtpToken oathOtpToken, bool activateToken, TokenBatch tokenBatch, int? timeSkew, string userIdMakingRequest, int? azureKeyVaultId)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        var user = tenant.FindUser(upn);
        if (user == null)
        {
            return Task.FromResult(new AzureAdAssignTokenResult { Error = $"User {upn} not found" });
        }

        Report($"Uploading token {oathOtpToken.SerialNumber}");
        var error = tenant.AssignToken(user, oathOtpToken, timeSkew);
        if (error != null || !activateToken)
        {
            return Task.FromResult(new AzureAdAssignTokenResult { Error = error });
        }

        Report($"Activating token {oathOtpToken.SerialNumber}");
        var activationError = tenant.ActivateToken(user, oathOtpToken.SerialNumber, oathOtpToken.Secret, timeSkew);
        return Task.FromResult(new AzureAdAssignTokenResult { ActivationError = activationError != null });
    }

    public Task UnassignToken(AzureAdIdentitySource azureADIdentitySource, string upn, string serialNumber, string userIdMakingRequest, int? AzureKeyVaultId)
    {
        var tenant = _tenants.For(azureADIdentitySource);
        if (!tenant.UnassignToken(tenant.RequireUser(upn), serialNumber))
        {
            throw new AzureException("ResourceNotFound", $"Token {serialNumber} is not assigned to user {upn}");
        }

        return Task.CompletedTask;
    }

    public Task<List<BulkTokenActionResult>> UnassignTokens(AzureAdIdentitySource azureADIdentitySource, List<BulkTokenRequest> bulkTokenRequests, string userIdMakingRequest, int? azureKeyVaultId)
    {
        var tenant = _tenants.For(azureADIdentitySource);
        return Task.FromResult(ForEach(bulkTokenRequests, "Unassigned token", request =>
        {
            var user = tenant.FindUser(request.Upn);
            var error = user == null ? "User not found in Azure"
                : tenant.UnassignToken(user, SerialOf(request)) ? null
                : "Token not assigned to user in Azure";
            return new BulkTokenActionResult(request, error, null, false);
        }));
    }

    /// <summary>
    /// Empty for a UPN of no user.
    /// </summary>
    public Task<List<AzureToken>> GetAdUserTokens(AzureAdIdentitySource azureADIdentitySource, string upn, string userIdMakingRequest, int? AzureKeyVaultId)
    {
        var tenant = _tenants.For(azureADIdentitySource);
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

    public Task<AzureTokensPage> GetAzureTokens(AzureAdIdentitySource azureAdIdentitySource, string upnFilter, string activationFilter, string userIdMakingRequest, int? AzureKeyVaultId, string skipToken) => throw new NotImplementedException();

    /// <summary>
    /// UPNs of no user are passed over.
    /// </summary>
    public Task BulkUnassignAllUserTokens(AzureAdIdentitySource azureADIdentitySource, List<string> upns, string userIdMakingRequest, int? AzureKeyVaultId)
    {
        var tenant = _tenants.For(azureADIdentitySource);
        var done = 0;
        foreach (var upn in upns)
        {
            var user = tenant.FindUser(upn);
            foreach (var token in user == null ? [] : tenant.TokensOf(user))
            {
                tenant.UnassignToken(user, token.SerialNumber);
            }

            Report($"Unassigned the tokens of user {++done} of {upns.Count}");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The tokens that are assigned to a user.
    /// </summary>
    public Task<List<AzureDownloadToken>> DownloadTokens(AzureAdIdentitySource azureAdIdentitySource, string userIdMakingRequest, int? azureKeyVaultId)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        return Task.FromResult(tenant.Tokens.Where(t => t.UserId != null).Select(tenant.ToDownloadToken).ToList());
    }

    /// <summary>
    /// Takes the token's drift from the request's OathOtpToken.
    /// </summary>
    public Task<List<BulkTokenActionResult>> ResyncTokens(AzureAdIdentitySource azureAdIdentitySource, List<BulkTokenRequest> bulkTokenRequests, string userIdMakingRequest, int? azureKeyVaultId)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        return Task.FromResult(ForEach(bulkTokenRequests, "Resynced token", request =>
        {
            var user = tenant.FindUser(request.Upn);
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
