// What the two stand-ins for Entra's hardware OATH token APIs (AzureADTokenService, the older one,
// and AzureAdV2TokenService, the newer one) do alike on the in-memory tenants of AzureTenants:
// assigning, activating and unassigning tokens, one or in bulk, and listing the assigned ones. Each
// says how a bulk request names its user. Bulk calls report progress through OnTaskProgress.
using ApplicationCore.Entities;
using ApplicationCore.EventArguments;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace Stubs;

public abstract class AzureTokenServiceBase
{
    protected AzureTokenServiceBase(AzureTenants tenants)
    {
        Tenants = tenants;
    }

    protected AzureTenants Tenants { get; }

    public event EventHandler<ProgressEventArgs> OnTaskProgress;

    protected void Report(string message)
    {
        OnTaskProgress?.Invoke(this, new ProgressEventArgs { Finished = false, Message = message });
    }

    protected static string SerialOf(BulkTokenRequest request) =>
        request.OathOtpToken?.SerialNumber ?? request.SerialNumber ?? request.TokenAssignment?.Token?.SerialNumber;

    /// <summary>
    /// The user a bulk request names; null when there is none.
    /// </summary>
    protected abstract AzureAdUser UserOf(AzureTenants.Tenant tenant, BulkTokenRequest request);

    protected List<BulkTokenActionResult> ForEach(List<BulkTokenRequest> requests, string action,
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

    protected Task<AzureAdActivateTokenResult> Activate(AzureAdIdentitySource source, string user, OathOtpToken oathOtpToken, int? timeSkew)
    {
        var tenant = Tenants.For(source);
        var found = tenant.FindUser(user);
        Report($"Activating token {oathOtpToken.SerialNumber}");
        var error = found == null
            ? $"User {user} not found"
            : tenant.ActivateToken(found, oathOtpToken.SerialNumber, oathOtpToken.Secret, timeSkew);
        return Task.FromResult(new AzureAdActivateTokenResult { Error = error, ActivationError = error != null });
    }

    protected Task<List<BulkTokenActionResult>> ActivateAll(AzureAdIdentitySource source, List<BulkTokenRequest> requests)
    {
        var tenant = Tenants.For(source);
        return Task.FromResult(ForEach(requests, "Activated token", request =>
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
    protected Task<AzureAdAssignTokenResult> Assign(AzureAdIdentitySource source, string user, OathOtpToken oathOtpToken, bool activate, int? timeSkew)
    {
        var tenant = Tenants.For(source);
        var found = tenant.FindUser(user);
        if (found == null)
        {
            return Task.FromResult(new AzureAdAssignTokenResult { Error = $"User {user} not found" });
        }

        Report($"Uploading token {oathOtpToken.SerialNumber}");
        var error = tenant.AssignToken(found, oathOtpToken, timeSkew);
        if (error != null || !activate)
        {
            return Task.FromResult(new AzureAdAssignTokenResult { Error = error });
        }

        Report($"Activating token {oathOtpToken.SerialNumber}");
        var activationError = tenant.ActivateToken(found, oathOtpToken.SerialNumber, oathOtpToken.Secret, timeSkew);
        return Task.FromResult(new AzureAdAssignTokenResult { ActivationError = activationError != null });
    }

    /// <summary>
    /// A failed activation leaves the token assigned: the result has the warning and
    /// ActivationError, but no error.
    /// </summary>
    protected Task<List<BulkTokenActionResult>> AssignAll(AzureAdIdentitySource source, List<BulkTokenRequest> requests, bool activate)
    {
        var tenant = Tenants.For(source);
        return Task.FromResult(ForEach(requests, "Assigned token", request =>
        {
            var user = UserOf(tenant, request);
            var error = user == null ? "User not found in Azure" : tenant.AssignToken(user, request.OathOtpToken, null);
            var warning = error == null && activate
                ? tenant.ActivateToken(user, SerialOf(request), request.OathOtpToken.Secret, null)
                : null;
            return new BulkTokenActionResult(request, error, warning, warning != null);
        }));
    }

    protected Task<List<BulkTokenActionResult>> UnassignAll(AzureAdIdentitySource source, List<BulkTokenRequest> requests)
    {
        var tenant = Tenants.For(source);
        return Task.FromResult(ForEach(requests, "Unassigned token", request =>
        {
            var user = UserOf(tenant, request);
            var error = user == null ? "User not found in Azure"
                : tenant.UnassignToken(user, SerialOf(request)) ? null
                : "Token not assigned to user in Azure";
            return new BulkTokenActionResult(request, error, null, false);
        }));
    }

    /// <summary>
    /// Users named by UUID or UPN; those of no user are passed over.
    /// </summary>
    protected Task UnassignAllTokensOf(AzureAdIdentitySource source, List<string> users)
    {
        var tenant = Tenants.For(source);
        var done = 0;
        foreach (var name in users)
        {
            var user = tenant.FindUser(name);
            foreach (var token in user == null ? [] : tenant.TokensOf(user))
            {
                tenant.UnassignToken(user, token.SerialNumber);
            }

            Report($"Unassigned the tokens of user {++done} of {users.Count}");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The tokens that are assigned to a user.
    /// </summary>
    protected Task<List<AzureDownloadToken>> AssignedTokens(AzureAdIdentitySource source)
    {
        var tenant = Tenants.For(source);
        return Task.FromResult(tenant.Tokens.Where(t => t.UserId != null).Select(tenant.ToDownloadToken).ToList());
    }
}
