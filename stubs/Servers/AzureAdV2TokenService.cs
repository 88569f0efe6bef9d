// Stand-in for Entra's newer hardware OATH token API (Graph's hardwareOathDevices, users addressed
// by object id or UPN): assigns, activates, unassigns and deletes the tokens of the in-memory
// tenants of AzureTenants, uploading a token the tenant does not hold yet. Bulk calls report
// progress through OnTaskProgress.
using ApplicationCore.Entities;
using ApplicationCore.EventArguments;
using ApplicationCore.Exceptions;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace Stubs;

public class AzureAdV2TokenService : IAzureAdV2TokenService
{
    private readonly AzureTenants _tenants;

    public AzureAdV2TokenService(AzureTenants tenants)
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

    /// <summary>
    /// A bulk request names its user by UUID, or else by UPN.
    /// </summary>
    private static AzureAdUser UserOf(AzureTenants.Tenant tenant, BulkTokenRequest request) =>
        tenant.FindUser(request.UUID ?? request.Upn);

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

    public Task<AzureAdActivateTokenResult> ActivateToken(AzureAdIdentitySource azureAdIdentitySource, string userUuid, OathOtpToken oathOtpToken, TokenBatch tokenBatch, int? timeSkew)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        var user = tenant.FindUser(userUuid);
        Report($"Activating token {oathOtpToken.SerialNumber}");
        var error = user == null
            ? $"User {userUuid} not found"
            : tenant.ActivateToken(user, oathOtpToken.SerialNumber, oathOtpToken.Secret, timeSkew);
        return Task.FromResult(new AzureAdActivateTokenResult { Error = error, ActivationError = error != null });
    }

    public Task<List<BulkTokenActionResult>> ActivateTokens(AzureAdIdentitySource azureAdIdentitySource, List<BulkTokenRequest> bulkTokenRequests)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        return Task.FromResult(ForEach(bulkTokenRequests, "Activated token", request =>
        {
            var user = UserOf(tenant, request);
            var error = user == null
                ? "User not found in Azure"
                : tenant.ActivateToken(user, SerialOf(request), request.OathOtpToken?.Secret, null);
            return new BulkTokenActionResult(request, error, null, error != null);
        }));
    }

    /// <summary>
    /// A failed activation leaves the token assigned: Error stays null and ActivationError is set.
    /// </summary>
    public Task<AzureAdAssignTokenResult> AssignToken(AzureAdIdentitySource azureAdIdentitySource, string userUuid, OathOtpToken oathOtpToken, bool activate, TokenBatch tokenBatch, int? timeSkew)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        var user = tenant.FindUser(userUuid);
        if (user == null)
        {
            return Task.FromResult(new AzureAdAssignTokenResult { Error = $"User {userUuid} not found" });
        }

        Report($"Uploading token {oathOtpToken.SerialNumber}");
        var error = tenant.AssignToken(user, oathOtpToken, timeSkew);
        if (error != null || !activate)
        {
            return Task.FromResult(new AzureAdAssignTokenResult { Error = error });
        }

        Report($"Activating token {oathOtpToken.SerialNumber}");
        var activationError = tenant.ActivateToken(user, oathOtpToken.SerialNumber, oathOtpToken.Secret, timeSkew);
        return Task.FromResult(new AzureAdAssignTokenResult { ActivationError = activationError != null });
    }

    /// <summary>
    /// A failed activation leaves the token assigned: the result has the warning and
    /// ActivationError, but no error.
    /// </summary>
    public Task<List<BulkTokenActionResult>> AssignTokens(AzureAdIdentitySource azureAdIdentitySource, List<BulkTokenRequest> bulkTokenRequests, bool activateTokens)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        return Task.FromResult(ForEach(bulkTokenRequests, "Assigned token", request =>
        {
            var user = UserOf(tenant, request);
            var error = user == null ? "User not found in Azure" : tenant.AssignToken(user, request.OathOtpToken, null);
            var warning = error == null && activateTokens
                ? tenant.ActivateToken(user, SerialOf(request), request.OathOtpToken.Secret, null)
                : null;
            return new BulkTokenActionResult(request, error, warning, warning != null);
        }));
    }

    /// <summary>
    /// The token is found by serial number; the tenant knows nothing of the local token id.
    /// </summary>
    public Task DeleteToken(AzureAdIdentitySource azureAdIdentitySource, int tokenId, string serialNumber)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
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
        var tenant = _tenants.For(azureAdIdentitySource);
        if (!tenant.UnassignToken(tenant.RequireUser(userIdentifier), serialNumber))
        {
            throw new AzureException("ResourceNotFound", $"Token {serialNumber} is not assigned to user {userIdentifier}");
        }

        return Task.CompletedTask;
    }

    public Task<List<BulkTokenActionResult>> UnassignTokens(AzureAdIdentitySource azureAdIdentitySource, List<BulkTokenRequest> bulkTokenRequests)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        return Task.FromResult(ForEach(bulkTokenRequests, "Unassigned token", request =>
        {
            var user = UserOf(tenant, request);
            var error = user == null ? "User not found in Azure"
                : tenant.UnassignToken(user, SerialOf(request)) ? null
                : "Token not assigned to user in Azure";
            return new BulkTokenActionResult(request, error, null, false);
        }));
    }

    public Task<bool> IsTokenAssignedToUser(AzureAdIdentitySource azureAdIdentitySource, string userIdentifier, string serialNumber)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        var user = tenant.FindUser(userIdentifier);
        return Task.FromResult(user != null && tenant.TokensOf(user).Any(t => t.SerialNumber == serialNumber));
    }

    public Task<List<AzureToken>> GetAdUserTokens(AzureAdIdentitySource azureAdIdentitySource, string userIdentifier) => throw new NotImplementedException();

    public Task<AzureTokensPage> GetAzureTokens(AzureAdIdentitySource azureAdIdentitySource, string upnFilter, bool? activated, string skipToken) => throw new NotImplementedException();

    /// <summary>
    /// Users named by UUID or UPN; those of no user are passed over.
    /// </summary>
    public Task BulkUnassignAllUserTokens(AzureAdIdentitySource azureADIdentitySource, List<string> upns)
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
    public Task<List<AzureDownloadToken>> DownloadTokens(AzureAdIdentitySource azureAdIdentitySource)
    {
        var tenant = _tenants.For(azureAdIdentitySource);
        return Task.FromResult(tenant.Tokens.Where(t => t.UserId != null).Select(tenant.ToDownloadToken).ToList());
    }

    public Task<Dictionary<string, string>> GetTokenIdBySerialNumberMap(AzureAdIdentitySource azureAdIdentitySource)
    {
        var map = new Dictionary<string, string>();
        foreach (var token in _tenants.For(azureAdIdentitySource).Tokens)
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
