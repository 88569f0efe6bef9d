/*
 * Activates OATH hardware tokens for Azure AD users in bulk and reports a per-request outcome
 * through the OnTaskProgress event. Requests pass through filters in order: license check, product
 * resolution, duplicate removal, directory lookup, then per-token checks. Each rejected request
 * becomes an entry in the shared FailedBulkTokenActionResults list. Later stages skip any request
 * whose RequestId is already in that list, so the list's contents at each point decide what moves
 * forward. Surviving requests go to either the legacy or the V2 Azure token service, and the
 * successful ones are recorded as activated token assignments.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.EventArguments;
using ApplicationCore.Helpers;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;
using Microsoft.Extensions.Logging;

namespace ApplicationCore.Services;

public partial class UserTokenAssignmentService : IUserTokenAssignmentService
{
    /// <summary>
    /// Sets the user's default sign-in method to "oath" and turns any exception into a failed
    /// BulkTokenActionResult that carries the exception message, so a single user's failure never
    /// propagates to the caller.
    /// </summary>
    private async Task<BulkTokenActionResult> SetDefaultAzureUserSignInMethodToCode(
        AzureAdIdentitySource azureAdIdentitySource, BulkTokenRequest bulkTokenRequest, string userIdMakingRequest, int? azureKeyVaultId)
    {
        try
        {
            await _azureUserAuthenticationMethodsService.SetUserDefaultSignInMethod(azureAdIdentitySource,
                bulkTokenRequest.Upn,"oath", userIdMakingRequest, azureKeyVaultId); 
            return new BulkTokenActionResult(bulkTokenRequest);
        }
        catch (Exception ex)
        {
            return new BulkTokenActionResult(bulkTokenRequest, ex.Message, null, false);
        }
    }
    
    /// <summary>
    /// Progress events and activity log entries mark the start and the end, and the end event
    /// carries the final report; the early license return ends with an empty report.
    /// </summary>
    public async Task BulkAdTokenActivation(AzureAdBulkTokenActivationRequest azureAdBulkTokenActivationRequest)
    {
        OnTaskProgress?.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Bulk Activation started" });
        await _activityLogService.Log(azureAdBulkTokenActivationRequest.OrgId, azureAdBulkTokenActivationRequest.NameOfUserMakingRequest, "", azureAdBulkTokenActivationRequest.IdentitySourceId, azureAdBulkTokenActivationRequest.ServiceType, $"Bulk Activation Started", Enums.ErrorType.Success, Enums.ActivityType.BulkActivation);

        // AdminConsole requests are checked against the AdminConsoleFullFeature license, and every
        // other service type against EntraToken.
        if (!await _licenseService.DoesOrganisationHaveEnoughLicenses(azureAdBulkTokenActivationRequest.OrgId, azureAdBulkTokenActivationRequest.ServiceType == Enums.ServiceType.AdminConsole ? Enums.LicenseType.AdminConsoleFullFeature : Enums.LicenseType.EntraToken, false, false))
        {
            await _activityLogService.Log(azureAdBulkTokenActivationRequest.OrgId, azureAdBulkTokenActivationRequest.NameOfUserMakingRequest, "", azureAdBulkTokenActivationRequest.IdentitySourceId, azureAdBulkTokenActivationRequest.ServiceType, $"Organisation does not have enough license to perform this action", Enums.ErrorType.InsufficientLicensesError, Enums.ActivityType.BulkActivation);
            OnTaskProgress?.Invoke(this, new ProgressEventArgs { Finished = true, Message = "Your organisation does not have enough licenses to perform this action", TaskReport = new BulkTokensActionResult() });
            return;
        }
        
        var org = await _asyncOrganisationRepository.GetByIdAsync(azureAdBulkTokenActivationRequest.OrgId);

        // All token products and, later, all token conditions are loaded once and filtered in
        // memory, which avoids one query per request.
        var tokenProducts = await _asyncTokenProductRepository.ListAllAsync();

        // Caches batches already fetched in this run, so requests whose serials fall in the same
        // batch range reuse one lookup.
        var tokenBatches = new List<TokenBatch>();
        
        var result = new BulkTokensActionResult();

        result.TokenIdentifierType = azureAdBulkTokenActivationRequest.TokenIdentifierType;
        // Holds the count of all submitted requests, duplicates and rejects included, and later
        // serves as the base for the success count.
        result.NumberOfRequestsProcessed = azureAdBulkTokenActivationRequest.BulkTokenRequests.Count;
        
        // Only serial-number requests carry manufacturer, product and model codes; asset-number
        // requests find the product through the token itself.
        if (azureAdBulkTokenActivationRequest.TokenIdentifierType == Enums.TokenIdentifierType.SerialNumber)
        {
            foreach (var request in azureAdBulkTokenActivationRequest.BulkTokenRequests)
            {
                // Comparison ignores case on both sides, and only the request values are trimmed.
                // SingleOrDefault expects at most one product per code triple.
                var tokenProduct = tokenProducts.Where(x =>
                {
                    return x.ManufacturerCode.ToLower() == request.ManufacturerCode.Trim().ToLower() &&
                           x.ProductCode.ToLower() == request.ProductCode.Trim().ToLower() &&
                           x.ModelCode.ToLower() == request.ModelCode.Trim().ToLower();
                }).SingleOrDefault();
                
                if (tokenProduct == null)
                {
                    var result2 = new BulkTokenActionResult()
                    {
                        Error = "Token Product not found", Upn = request.Upn, ManufacturerCode = request.ManufacturerCode, ModelCode = request.ModelCode, ProductCode = request.ProductCode,
                        RequestId = request.RequestId, SerialNumber = request.SerialNumber, AssetNumber = request.AssetNumber
                    };
                    result.FailedBulkTokenActionResults.Add(result2);
                }
                else
                {
                    // The resolved id is written back onto the request, and the serial-number
                    // token lookup below relies on it.
                    request.TokenProductId = tokenProduct.TokenProductId;
                }
            }
        }

        foreach (var g in azureAdBulkTokenActivationRequest.BulkTokenRequests.GroupBy(
                     x => new System.Tuple<string, string>(x.Upn.Trim().ToLower(), x.SerialNumber.Trim()))
                     .Where(g => g.Count() > 1))
        {
            //Remove all but the first one
            foreach (var currentBulkTokenRequest in g.Skip(1))
            {
                result.FailedBulkTokenActionResults.Add(new BulkTokenActionResult(currentBulkTokenRequest, "Duplicate Request Ignored", null, false));
            }
        }

        var identitySourceEntity = (await _asyncIdentitySourceRepository.GetByIdAsync(azureAdBulkTokenActivationRequest.IdentitySourceId));
        // The cast throws if the stored identity source is not an Azure AD source.
        var identitySource = (AzureAdIdentitySource)identitySourceEntity;

        // This check throws instead of recording a failure, so the exception reaches the caller
        // and no finished progress event is raised.
        if (identitySource.OrgId != azureAdBulkTokenActivationRequest.OrgId)
        {
            throw new ArgumentException("User Directory not part of Organisation!");
        }

        // Directory lookups cover only requests still without a failure, and each UPN is queried
        // once even when several tokens go to the same user.
        var azureADUserMaps = await _azureADService.GetUsersFromAzureAD(identitySource, azureAdBulkTokenActivationRequest.BulkTokenRequests.Where(y => !result.FailedBulkTokenActionResults.Any(z => z.RequestId == y.RequestId)).Select(x => x.Upn).Distinct().ToList());


        IReadOnlyList<TokenCondition> tokenConditions = await _asyncTokenConditionRepository.ListAllAsync();

        // The Where is evaluated lazily against the failure list, so each request is tested when
        // the loop reaches it; requests rejected earlier are skipped.
        foreach (var tokenAssignmentRequest in azureAdBulkTokenActivationRequest.BulkTokenRequests.Where(x => !result.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId)))
        {
            try
            {
                // A null entry for the UPN is treated as the user missing from Azure, and the
                // request fails.
                if (azureADUserMaps[tokenAssignmentRequest.Upn] == null)
                {
                    throw new ApplicationException("User not found in Azure");
                }

                int? tokenId;

                // SingleAsync throws InvalidOperationException when no token (or more than one)
                // matches, and that exception is reported as "Token not found!". The authorization
                // and condition exceptions below are different types, so they pass through to the
                // outer catch and keep their own messages.
                try
                {
                    Token? token = null;

                    switch (azureAdBulkTokenActivationRequest.TokenIdentifierType)
                    {
                        case Enums.TokenIdentifierType.SerialNumber:
                            // Serial lookups are scoped to the organisation and to the product id
                            // resolved earlier.
                            token = await _asyncTokenRepository.SingleAsync(new TokenFilterSpecification(
                                azureAdBulkTokenActivationRequest.OrgId,
                                tokenAssignmentRequest.SerialNumber, tokenAssignmentRequest.TokenProductId));
                            break;
                        case Enums.TokenIdentifierType.AssetNumber:
                            token = await _asyncTokenRepository.SingleAsync(
                                new TokenByOrgIdAndAssetNumberWithProductSpecification(
                                    azureAdBulkTokenActivationRequest.OrgId, tokenAssignmentRequest.AssetNumber));
                            // An asset number can point at any token type, so only OATH OTP tokens
                            // are accepted here.
                            if (token.TokenProduct.TokenProductType != Enums.TokenProductType.OathOtpToken)
                            {
                                throw new ArgumentException("Token found is not an OATH token");
                            }
                            break;
                        default:
                            throw new ArgumentException("Unknown token identifier type");
                    }

                    //Check if the admin user can activate this token
                    //Note that the person making the request needs to fall within the range of the token store permissions to allow "ACT" permission
                    //hence we are checking here.
                    if (!await PermissionsHelper.CanUserOperateResource(azureAdBulkTokenActivationRequest.PermissionsClaimValue, token, "ACT"))
                    {
                        throw new AuthorizationException("You are not authorized to activate Tokens from this Token Store");
                    }

                    //Check if the conditions allows the token to be activated
                    if (tokenConditions.Count > 0 && tokenConditions.Any(x => x.TokenConditionId == token.TokenConditionId && !x.CanBeAssigned))
                    {
                        var condition = tokenConditions.Where(x => x.TokenConditionId == token.TokenConditionId).First();
                        throw new ApplicationException("This token cannot be activated as its current condition is set to " + condition.Name);
                    }
                    
                    tokenId = token.TokenId;
                }
                catch (InvalidOperationException)
                {
                    throw new ApplicationException("Token not found!");
                }

                // Besides the token store, the requester must also hold ACT permission over the
                // target directory user.
                if (!await PermissionsHelper.CanUserOperateResource(
                        azureAdBulkTokenActivationRequest.PermissionsClaimValue, azureADUserMaps[tokenAssignmentRequest.Upn], "ACT"))
                {
                    throw new AuthorizationException("You are not authorized to activate this users tokens");
                }
                
                var oathToken = await _oathTokenRepository.GetOathOtpTokenWithTokenProduct(tokenId.Value);

                // The serial must be numeric because batches are matched by numeric range. For
                // example, serial "000123" parses to 123 and matches a batch spanning 100–200; a
                // non-numeric serial throws FormatException and fails only this request.
                var parsedSerial = long.Parse(oathToken.SerialNumber);
                var tokenBatch = tokenBatches.FirstOrDefault(x => x.TokenProductId == oathToken.TokenProductId && x.StartSerialNumber <= parsedSerial && x.EndSerialNumber >= parsedSerial);
                if (tokenBatch == null)
                {
                    // On a cache miss the batch comes from the repository and is added to the
                    // cache only if one is found.
                    tokenBatch = await _asyncTokenBatchRepository.FirstOrDefaultAsync(
                        new TokenBatchByTokenProductIdSAndSerialNumberSpecification(oathToken.TokenProductId,
                            parsedSerial));
                    if (tokenBatch != null)
                    {
                        tokenBatches.Add(tokenBatch);
                    }
                }
                
                // The batch may still be null when no range matches; the request is passed on with
                // a null batch.
                tokenAssignmentRequest.TokenBatch = tokenBatch!;
                tokenAssignmentRequest.OathOtpToken = oathToken;

                // The directory object id becomes the user identifier used by the activation
                // services and the assignment records.
                tokenAssignmentRequest.UUID = azureADUserMaps[tokenAssignmentRequest.Upn].Id;
                
            }
            catch(Exception ex)
            {
                // Every failure inside the per-request block becomes a failure entry with the
                // exception message, so one bad request never stops the others.
                var result3 = new BulkTokenActionResult() { 
                    Upn = tokenAssignmentRequest.Upn, ManufacturerCode = tokenAssignmentRequest.ManufacturerCode, 
                    ModelCode = tokenAssignmentRequest.ModelCode, ProductCode = tokenAssignmentRequest.ProductCode,
                    SerialNumber = tokenAssignmentRequest.SerialNumber, Error = ex.Message, RequestId = tokenAssignmentRequest.RequestId, AssetNumber = tokenAssignmentRequest.AssetNumber };
                result.FailedBulkTokenActionResults.Add(result3);
                _logger.LogDebug("Error: " + ex.Message);
            }
        }

        // Activation runs only if at least one request is still free of failures.
        if (azureAdBulkTokenActivationRequest.BulkTokenRequests.Where(x => !result.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId)).Count() > 0)
        {
            List<BulkTokenActionResult> activationResults;
            // The identity source's UseNewApi flag picks the service. The legacy service also
            // receives the requesting user's id and the key vault id; the V2 service does not.
            if (!identitySource.UseNewApi)
            {
                // Forwards the activation service's progress events to this service's subscribers,
                // so callers see per-token progress.
                _azureADTokenService.OnTaskProgress += (o, e) => { OnTaskProgress?.Invoke(this, e); };

                activationResults = await _azureADTokenService.ActivateTokens(identitySource, azureAdBulkTokenActivationRequest.BulkTokenRequests.Where(x => !result.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId)).ToList(), azureAdBulkTokenActivationRequest.UserIdMakingRequest, azureAdBulkTokenActivationRequest.AzureKeyVaultId);
            }
            else
            {
                _azureAdV2TokenService.OnTaskProgress += (o, e) => { OnTaskProgress?.Invoke(this, e); };

                activationResults = await _azureAdV2TokenService.ActivateTokens(identitySource,
                    azureAdBulkTokenActivationRequest.BulkTokenRequests.Where(x => !result.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId)).ToList());
            }
            
            // Results with a null Error count as activated. An assignment already present for this
            // token, directory and user is flagged activated; otherwise a new one is created.
            foreach (var activationResult in activationResults.Where(x => x.Error == null))
            {
                var tokenAssignment = await _asyncTokenAssignmentRepository.FirstOrDefaultAsync(
                    new TokenAssignmentByIdentitySourceIdAndUserUuidAndTokenIdSpecification(activationResult.TokenId.Value, identitySource.IdentitySourceId, azureADUserMaps[activationResult.Upn].Id));

                if (tokenAssignment == null)
                {
                    await _asyncTokenAssignmentRepository.AddAsync(new TokenAssignment
                    {
                        IdentitySourceId = identitySource.IdentitySourceId,
                        IdentitySourceUserUuid = azureADUserMaps[activationResult.Upn].Id,
                        TokenId = activationResult.TokenId.Value,
                        Activated = true,
                        OrgId = identitySource.OrgId,
                        TokenProductType = Enums.TokenProductType.OathOtpToken,
                        AlternativeAssignmentProcess = false,
                        Upn = identitySource.StoreTokenAssignmentUpn ? activationResult.Upn : null,
                        UserDisplayName = identitySource.StoreTokenAssignmentUserDisplayName ? azureADUserMaps[activationResult.Upn].DisplayName : null
                    });
                }
                else
                {
                    tokenAssignment.Activated = true;
                    await _asyncTokenAssignmentRepository.UpdateAsync(tokenAssignment);
                }
            }
            // Activation failures join the earlier failures, so the logging and counting below
            // treat every stage the same way.
            result.FailedBulkTokenActionResults.AddRange(activationResults.Where(x => x.Error != null));
        }

        // Failures are logged with UnknownErrorType whatever their cause; the specific reason goes
        // into the message text.
        foreach (var failedBulkTokenActionResult in result.FailedBulkTokenActionResults)
        {
            await _activityLogService.Log(identitySource.OrgId, azureAdBulkTokenActivationRequest.NameOfUserMakingRequest,
                failedBulkTokenActionResult.Upn, identitySource.IdentitySourceId, azureAdBulkTokenActivationRequest.ServiceType,
                $"Token {failedBulkTokenActionResult.SerialNumber} was not activated for user {failedBulkTokenActionResult.Upn}." +
                $"{failedBulkTokenActionResult.Error}", Enums.ErrorType.UnknownErrorType, Enums.ActivityType.BulkActivation);
        }
        // A request counts as successful when no failure entry shares its RequestId.
        foreach (var succeededBulkTokenActionRequest in azureAdBulkTokenActivationRequest.BulkTokenRequests.Where(x => !result.FailedBulkTokenActionResults.Any(f => f.RequestId == x.RequestId)))
        {
                await _activityLogService.Log(identitySource.OrgId, azureAdBulkTokenActivationRequest.NameOfUserMakingRequest,
                succeededBulkTokenActionRequest.Upn, identitySource.IdentitySourceId, azureAdBulkTokenActivationRequest.ServiceType,
                $"Token {succeededBulkTokenActionRequest.SerialNumber} was activated for user {succeededBulkTokenActionRequest.Upn}", Enums.ErrorType.Success, Enums.ActivityType.BulkActivation);
        }
        
        result.NumberOfFailedRequests = result.FailedBulkTokenActionResults.Count;
        // Derived by subtraction rather than counted: for example, 10 requests with 2 duplicates,
        // 1 user missing from Azure and 1 activation error give 4 failed and 6 successful.
        result.NumberOfSuccessfulRequests = result.NumberOfRequestsProcessed - result.NumberOfFailedRequests;
        
        OnTaskProgress?.Invoke(this, new ProgressEventArgs { Finished = true, Message = "Bulk Activation complete", TaskReport = result});
    }
}
