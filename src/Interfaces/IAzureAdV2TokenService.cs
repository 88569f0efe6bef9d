/*
 * Declares a second token-management contract against an AzureAdIdentitySource. Unlike
 * IAzureADTokenService, it takes no requesting-user id or key vault id and identifies users by
 * uuid or a general user identifier. It adds deleting a token by id, checking whether a serial
 * number is assigned to a user, and fetching the string map from GetTokenIdBySerialNumberMap,
 * which AssignTokenMigrationVersion takes as its first argument.
 */
using ApplicationCore.EventArguments;
using ApplicationCore.Entities;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ApplicationCore.Interfaces
{
    public interface IAzureAdV2TokenService
    {
        event EventHandler<ProgressEventArgs> OnTaskProgress;

        Task<AzureAdActivateTokenResult> ActivateToken(AzureAdIdentitySource azureAdIdentitySource, string userUuid, OathOtpToken oathOtpToken, TokenBatch tokenBatch, int? timeSkew);

        Task<List<BulkTokenActionResult>> ActivateTokens(AzureAdIdentitySource azureAdIdentitySource, List<BulkTokenRequest> bulkTokenRequests);

        Task<AzureAdAssignTokenResult> AssignToken(AzureAdIdentitySource azureAdIdentitySource, string userUuid, OathOtpToken oathOtpToken, bool activate, TokenBatch tokenBatch, int? timeSkew);

        Task<List<BulkTokenActionResult>> AssignTokens(AzureAdIdentitySource azureAdIdentitySource, List<BulkTokenRequest> bulkTokenRequests, bool activateTokens);

        /// <summary>
        /// Requires both the numeric token id and the serial number.
        /// </summary>
        Task DeleteToken(AzureAdIdentitySource azureAdIdentitySource, int tokenId, string serialNumber);

        /// <summary>
        /// tokenId is nullable, so callers may pass null and give only the serial number.
        /// </summary>
        Task UnassignToken(AzureAdIdentitySource azureAdIdentitySource, string userIdentifier, int? tokenId, string serialNumber);

        Task<List<BulkTokenActionResult>> UnassignTokens(AzureAdIdentitySource azureAdIdentitySource, List<BulkTokenRequest> bulkTokenRequests);

        Task<bool> IsTokenAssignedToUser(AzureAdIdentitySource azureAdIdentitySource, string userIdentifier, string serialNumber);

        Task<List<AzureToken>> GetAdUserTokens(AzureAdIdentitySource azureAdIdentitySource, string userIdentifier);

        /// <summary>
        /// The activation filter here is a nullable bool rather than a string.
        /// </summary>
        Task<AzureTokensPage> GetAzureTokens(AzureAdIdentitySource azureAdIdentitySource, string upnFilter, bool? activated, string skipToken);

        Task BulkUnassignAllUserTokens(AzureAdIdentitySource azureADIdentitySource, List<string> upns);

        Task<List<AzureDownloadToken>> DownloadTokens(AzureAdIdentitySource azureAdIdentitySource);

        Task<Dictionary<string, string>> GetTokenIdBySerialNumberMap(AzureAdIdentitySource azureAdIdentitySource);
        /// <summary>
        /// Takes the same arguments as AssignToken with the map placed first, so one fetched map
        /// can be passed to many assignment calls.
        /// </summary>
        Task<AzureAdAssignTokenResult> AssignTokenMigrationVersion(Dictionary<string, string> tokenIdBySerialNumberMap, AzureAdIdentitySource azureAdIdentitySource, string userUuid, OathOtpToken oathOtpToken, bool activate, TokenBatch tokenBatch, int? timeSkew);
    }
}
