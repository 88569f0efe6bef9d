/*
 * Declares OATH OTP token management against an AzureAdIdentitySource: activating, assigning and
 * unassigning tokens singly or in bulk, listing one user's tokens or paging through all tokens,
 * bulk unassigning every token of many users, and downloading and resyncing tokens. Every method
 * also takes the id of the user making the request and a nullable key vault id. Bulk forms return
 * a list of BulkTokenActionResult, and OnTaskProgress lets subscribers follow progress.
 */
using ApplicationCore.EventArguments;
using ApplicationCore.Entities;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ApplicationCore.Interfaces;

public interface IAzureADTokenService
{
    event EventHandler<ProgressEventArgs> OnTaskProgress;

    /// <summary>
    /// timeSkew and the key vault id are nullable ints, so both may be left unset. The TokenBatch
    /// travels with the token.
    /// </summary>
    Task<AzureAdActivateTokenResult> ActivateToken(AzureAdIdentitySource azureAdIdentitySource, string upn, OathOtpToken oathOtpToken, TokenBatch tokenBatch, int? timeSkew, string userIdMakingRequest, int? azureKeyVaultId);

    Task<List<BulkTokenActionResult>> ActivateTokens(AzureAdIdentitySource azureAdIdentitySource, List<BulkTokenRequest> bulkTokenRequests, string userIdMakingRequest, int? AzureKeyVaultId);

    /// <summary>
    /// activateTokens decides whether the bulk assignment also activates the tokens, as
    /// activateToken does for AssignToken.
    /// </summary>
    Task<List<BulkTokenActionResult>> AssignTokens(AzureAdIdentitySource azureAdIdentitySource, List<BulkTokenRequest> bulkTokenRequests, bool activateTokens, string userIdMakingRequest, int? azureKeyVaultId);

    Task<AzureAdAssignTokenResult> AssignToken(AzureAdIdentitySource azureAdIdentitySource, string upn, OathOtpToken oathOtpToken, bool activateToken, TokenBatch tokenBatch, int? timeSkew, string userIdMakingRequest, int? azureKeyVaultId);

    Task UnassignToken(AzureAdIdentitySource azureADIdentitySource, string upn, string serialNumber, string userIdMakingRequest, int? AzureKeyVaultId);

    Task<List<BulkTokenActionResult>> UnassignTokens(AzureAdIdentitySource azureADIdentitySource, List<BulkTokenRequest> bulkTokenRequests, string userIdMakingRequest, int? azureKeyVaultId);

    Task<List<AzureToken>> GetAdUserTokens(AzureAdIdentitySource azureADIdentitySource, string upn, string userIdMakingRequest, int? AzureKeyVaultId);

    /// <summary>
    /// Pages through all tokens, filtering by upn and by activation state given as a string, and
    /// continuing with skipToken.
    /// </summary>
    Task<AzureTokensPage> GetAzureTokens(AzureAdIdentitySource azureAdIdentitySource, string upnFilter, string activationFilter, string userIdMakingRequest, int? AzureKeyVaultId, string skipToken);

    /// <summary>
    /// Takes a list of upns and returns no per-user results.
    /// </summary>
    Task BulkUnassignAllUserTokens(AzureAdIdentitySource azureADIdentitySource, List<string> upns, string userIdMakingRequest, int? AzureKeyVaultId);

    Task<List<AzureDownloadToken>> DownloadTokens(AzureAdIdentitySource azureAdIdentitySource, string userIdMakingRequest, int? azureKeyVaultId);

    Task<List<BulkTokenActionResult>> ResyncTokens(AzureAdIdentitySource azureAdIdentitySource, List<BulkTokenRequest> bulkTokenRequests, string userIdMakingRequest, int? azureKeyVaultId);
}
