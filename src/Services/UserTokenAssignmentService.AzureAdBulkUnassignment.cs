/*
 * Runs two long operations on the shared service and reports on them through the OnTaskProgress
 * event instead of returning values. Bulk unassignment first checks licences and marks requests it
 * cannot use: unknown product, duplicate, user or token not found, or no permission. Failures are
 * tracked by RequestId and every later stage skips them. The remaining requests go to the older or
 * the newer Azure token service, chosen by UseNewApi. Local assignment rows are then deleted,
 * tokens are optionally removed from the SafeID app service, each outcome is written to the
 * activity log, and a summary report is raised. QR generation finds the user and token, confirms
 * the assignment in Azure and raises a base64 QR image.
 */
#nullable enable
using ApplicationCore.EventArguments;
using ApplicationCore.Interfaces;
using ApplicationCore.Entities;
using Microsoft.Extensions.Logging;
using ApplicationCore.Specifications;
using ApplicationCore.Authorization;
using ApplicationCore.Exceptions;
using ApplicationCore.Enums;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Helpers;

namespace ApplicationCore.Services
{
    public partial class UserTokenAssignmentService : IUserTokenAssignmentService
    {
        /// <summary>
        /// Bulk unassign tokens from users in Azure AD
        /// </summary>

        public async Task BulkAdTokenUnassignment(AzureAdBulkTokenUnassignmentRequest azureAdBulkTokenUnassignmentRequest)
        {
            // OnTaskProgress is invoked with the null-forgiving operator throughout, so a
            // subscriber must be attached before calling; with none, this first call throws a
            // NullReferenceException.
            OnTaskProgress!(this, new ProgressEventArgs() { Finished = false, Message = "Bulk Unassignment started" });

            await _activityLogService.Log(azureAdBulkTokenUnassignmentRequest.OrgId, azureAdBulkTokenUnassignmentRequest.NameOfUserMakingRequest, "", azureAdBulkTokenUnassignmentRequest.IdentitySourceId, azureAdBulkTokenUnassignmentRequest.ServiceType, $"Bulk Unassignment Started", ErrorType.Success, ActivityType.BulkUnassignment);

            // The licence type depends on ServiceType: AdminConsole checks
            // AdminConsoleBulkTokenActions and any other value checks BulkTokenActions. If the
            // check fails, the method logs, raises a finished event and returns before any request
            // is examined.
            if (!await _licenseService.DoesOrganisationHaveEnoughLicenses(azureAdBulkTokenUnassignmentRequest.OrgId, azureAdBulkTokenUnassignmentRequest.ServiceType == ServiceType.AdminConsole ? LicenseType.AdminConsoleBulkTokenActions : LicenseType.BulkTokenActions, false, false))
            {
                await _activityLogService.Log(azureAdBulkTokenUnassignmentRequest.OrgId, azureAdBulkTokenUnassignmentRequest.NameOfUserMakingRequest, "", azureAdBulkTokenUnassignmentRequest.IdentitySourceId, azureAdBulkTokenUnassignmentRequest.ServiceType, $"Organisation does not have enough license to perform this action", ErrorType.InsufficientLicensesError, ActivityType.BulkUnassignment);
                // The report sent here is a new, empty BulkTokensActionResult, so its counters
                // keep their default values.
                OnTaskProgress!(this, new ProgressEventArgs() { Finished = true, Message = "Your organisation does not have enough licenses to perform this action", TaskReport = new BulkTokensActionResult() });
                return;
            }

            // The organisation is only needed later to build the SafeID removal request.
            var organisation = await _asyncOrganisationRepository.GetByIdAsync(azureAdBulkTokenUnassignmentRequest.OrgId);

            // All token products are loaded once and matched in memory for each request, rather
            // than queried once per request.
            var tokenProducts = await _asyncTokenProductRepository.ListAllAsync();

            var result = new BulkTokensActionResult();

            result.TokenIdentifierType = azureAdBulkTokenUnassignmentRequest.TokenIdentifierType;

            // This total includes requests that fail later. The success count at the end is this
            // total minus the failure entries.
            result.NumberOfRequestsProcessed = azureAdBulkTokenUnassignmentRequest.BulkTokenRequests.Count;

            // Only serial-number requests need a resolved TokenProductId, because the token lookup
            // below uses serial number plus product. Asset-number requests are looked up by asset
            // number alone.
            if (azureAdBulkTokenUnassignmentRequest.TokenIdentifierType == TokenIdentifierType.SerialNumber)
            {

                foreach (var request in azureAdBulkTokenUnassignmentRequest.BulkTokenRequests)
                {
                    // Matching ignores case on all three codes and trims the request's codes but
                    // not the stored ones. SingleOrDefault throws if more than one product
                    // matches, and this loop does not catch that.
                    var tokenProduct = tokenProducts.Where(x => x.ManufacturerCode.ToLower() == request.ManufacturerCode.Trim().ToLower() && x.ProductCode.ToLower() == request.ProductCode.Trim().ToLower() && x.ModelCode.ToLower() == request.ModelCode.Trim().ToLower()).SingleOrDefault();

                    if (tokenProduct is null)
                    {
                        var badRequestResult = new BulkTokenActionResult
                        {
                            Error = "Token Product not found",
                            Upn = request.Upn,
                            ManufacturerCode = request.ManufacturerCode,
                            ModelCode = request.ModelCode,
                            ProductCode = request.ProductCode,
                            RequestId = request.RequestId,
                            SerialNumber = request.SerialNumber,
                            AssetNumber = request.AssetNumber
                        };
                        result.FailedBulkTokenActionResults.Add(badRequestResult);
                        // A request that fails here keeps no TokenProductId. Every later stage
                        // skips it because its RequestId is now among the failures.
                        continue;
                    }

                    request.TokenProductId = tokenProduct.TokenProductId;
                }
            }



            var duplicateRequests = azureAdBulkTokenUnassignmentRequest.BulkTokenRequests.GroupBy(x => (x.Upn.Trim().ToLower(), x.SerialNumber.Trim())).Where(g => g.Count() > 1);
            foreach (var duplicates in duplicateRequests)
            {
                foreach (var duplicate in duplicates.Skip(1))
                {
                    result.FailedBulkTokenActionResults.Add(new BulkTokenActionResult(duplicate, "Duplicate Request Ignored", null, false));
                }
            }




            var identitySourceDAO = await _asyncIdentitySourceRepository.GetByIdAsync(azureAdBulkTokenUnassignmentRequest.IdentitySourceId);
            // If the identity source is not an AzureAdIdentitySource, this cast throws
            // InvalidCastException, and the exception propagates to the caller.
            var identitySource = (AzureAdIdentitySource)identitySourceDAO;
            // This exception is not caught, so the caller receives it instead of a finished
            // progress event.
            if (identitySource.OrgId != azureAdBulkTokenUnassignmentRequest.OrgId)
            {
                throw new ArgumentException("User Directory not part of Organisation!");
            }

            // Users are fetched only for requests that have not failed yet. Distinct compares Upns
            // exactly, so two differently cased Upns are both requested. The returned map is
            // indexed by the request's Upn below.
            var azureUsersMap = await _azureADService.GetUsersFromAzureAD(identitySource, azureAdBulkTokenUnassignmentRequest.BulkTokenRequests.Where(y => !result.FailedBulkTokenActionResults.Any(z => z.RequestId == y.RequestId)).Select(x => x.Upn).Distinct().ToList());

            var safeIdServiceBulkRemovalActionRequest = new SafeIdServiceBulkRemovalActionRequest(organisation);

            // Each surviving request is checked inside a try. Any exception becomes a failure
            // entry carrying its message, so one bad request does not stop the rest.
            foreach (var tokenAssignmentRequest in azureAdBulkTokenUnassignmentRequest.BulkTokenRequests.Where(x => !result.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId)))
            {

                try
                {
                    // A null entry for the Upn means Azure returned no user. The outer catch
                    // records this as "User not found in Azure".
                    if (azureUsersMap[tokenAssignmentRequest.Upn] is null)
                    {
                        throw new ApplicationException("User not found in Azure");
                    }

                    try
                    {
                        Token token;

                        switch (azureAdBulkTokenUnassignmentRequest.TokenIdentifierType)
                        {
                            case TokenIdentifierType.SerialNumber:
                                {
                                    // Any InvalidOperationException from this lookup is rewritten
                                    // by the inner catch as "Token not found!".
                                    token = await _asyncTokenRepository.SingleAsync(new TokenFilterSpecification(azureAdBulkTokenUnassignmentRequest.OrgId, tokenAssignmentRequest.SerialNumber, tokenAssignmentRequest.TokenProductId));
                                    // The resolved TokenId is written back onto the request. The
                                    // Azure unassignment call and the SafeID removal list later
                                    // read it from there.
                                    tokenAssignmentRequest.TokenId = token.TokenId;
                                    break;
                                }
                            case TokenIdentifierType.AssetNumber:
                                {
                                    token = await _asyncTokenRepository.SingleAsync(new TokenByOrgIdAndAssetNumberWithProductSpecification(azureAdBulkTokenUnassignmentRequest.OrgId, tokenAssignmentRequest.AssetNumber));
                                    tokenAssignmentRequest.TokenId = token.TokenId;

                                    // In asset-number mode only OATH OTP tokens are accepted. The
                                    // serial-number branch has no such product check here.
                                    if (token!.TokenProduct.TokenProductType != TokenProductType.OathOtpToken)
                                    {
                                        throw new ArgumentException("Token found is not an OATH token");
                                    }

                                    break;
                                }
                            default: throw new ArgumentException("Unknown token identifier type");
                        }

                        // The "USN" permission is checked twice: here against the token and again
                        // below against the Azure user. Both must pass for the request to stay.
                        if (!await PermissionsHelper.CanUserOperateResource(azureAdBulkTokenUnassignmentRequest.PermissionsClaimValue, token, "USN"))
                        {
                            throw new AuthorizationException("You are not authorized to unassign Tokens from this Token Store");
                        }

                        if (azureAdBulkTokenUnassignmentRequest.RemoveTokensFromSafeIdAppService)
                        {
                            // The removal entry stores the request's Upn in UserUUID and is keyed
                            // by RequestId, which the warning handling below uses to find the
                            // original request.
                            safeIdServiceBulkRemovalActionRequest.RemovalRequests.Add(new SafeIdServiceBulkRemovalRequest { RequestId = tokenAssignmentRequest.RequestId, TokenId = token.TokenId, UserUUID = tokenAssignmentRequest.Upn });

                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // Only InvalidOperationException is rewritten here. The ArgumentException
                        // and AuthorizationException thrown above reach the outer catch with their
                        // own messages.
                        throw new ApplicationException("Token not found!");
                    }

                    if (!await PermissionsHelper.CanUserOperateResource(azureAdBulkTokenUnassignmentRequest.PermissionsClaimValue, azureUsersMap[tokenAssignmentRequest.Upn], "USN"))
                    {
                        throw new AuthorizationException("You are not authorized to unassign Tokens from this user");
                    }
                }
                catch (Exception ex)
                {
                    var badRequestResult = new BulkTokenActionResult
                    {
                        Upn = tokenAssignmentRequest.Upn,
                        ManufacturerCode = tokenAssignmentRequest.ManufacturerCode,
                        ModelCode = tokenAssignmentRequest.ModelCode,
                        ProductCode = tokenAssignmentRequest.ProductCode,
                        SerialNumber = tokenAssignmentRequest.SerialNumber,
                        Error = ex.Message,
                        RequestId = tokenAssignmentRequest.RequestId,
                        AssetNumber = tokenAssignmentRequest.AssetNumber
                    };
                    result.FailedBulkTokenActionResults.Add(badRequestResult);

                    // The failure is logged at debug level only; the caller learns of it through
                    // the report and the activity log.
                    _logger.LogDebug("Error: " + ex.Message);
                    continue;
                }
            }

            // The Azure token service is called only if at least one request survived validation.
            if (azureAdBulkTokenUnassignmentRequest.BulkTokenRequests.Where(x => !result.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId)).Count() > 0)
            {
                var tokenActionResults = new List<BulkTokenActionResult>();

                // The older service also needs the id of the requesting user and the key vault id.
                // The newer one takes just the identity source and the requests.
                if (!identitySource.UseNewApi)
                {
                    // Progress events from the token service are re-raised as this service's own,
                    // so the subscriber sees per-token progress during the call.
                    _azureADTokenService.OnTaskProgress += delegate (object? o, ProgressEventArgs e)
                    {
                        OnTaskProgress!(this, e);
                    };

                    tokenActionResults = await _azureADTokenService.UnassignTokens(identitySource, azureAdBulkTokenUnassignmentRequest.BulkTokenRequests.Where(x => !result.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId)).ToList(), azureAdBulkTokenUnassignmentRequest.UserIdMakingRequest, azureAdBulkTokenUnassignmentRequest.AzureKeyVaultId);
                }
                else
                {
                    _azureAdV2TokenService.OnTaskProgress += delegate (object? o, ProgressEventArgs e)
                    {
                        OnTaskProgress!(this, e);
                    };

                    tokenActionResults = await _azureAdV2TokenService.UnassignTokens(identitySource, azureAdBulkTokenUnassignmentRequest.BulkTokenRequests.Where(x => !result.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId)).ToList());
                }



                // Each result without an Error leads to a delete of the matching local assignment
                // row. A result with an Error is added to the failures. Warnings are collected
                // separately, so one result can be both a failure and a warning.
                foreach (var unassignmentResult in tokenActionResults)
                {
                    if (unassignmentResult.Error is null)
                    {
                        try
                        {
                            // The row is found by token id, identity source id and the Azure
                            // user's Id from the map. A missing row is skipped. Any exception is
                            // logged, and the request still counts as successful.
                            var tokenAssignment = await _asyncTokenAssignmentRepository.FirstOrDefaultAsync(new TokenAssignmentByIdentitySourceIdAndUserUuidAndTokenIdSpecification(unassignmentResult.TokenId!.Value, identitySource.IdentitySourceId, azureUsersMap[unassignmentResult.Upn].Id));

                            if (tokenAssignment is not null)
                            {
                                await _asyncTokenAssignmentRepository.DeleteAsync(tokenAssignment);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error occured whilst removing token assignment in bulk operaiton");
                        }


                    }
                    else
                    {
                        result.FailedBulkTokenActionResults.Add(unassignmentResult);
                    }

                    if (unassignmentResult.Warning is not null)
                    {
                        result.BulkTokenActionResultWarnings.Add(unassignmentResult);
                    }
                }
            }

            // SafeID removal runs whenever the flag is set, even if no request reached the Azure
            // call; the removal list may then be empty. Problems here are recorded as warnings,
            // not failures.
            if (azureAdBulkTokenUnassignmentRequest.RemoveTokensFromSafeIdAppService)
            {
                try
                {

                    var bulkSafeIdAppTokenRemovalResults = await _safeIdService.BulkSafeIdAppTokenRemoval(safeIdServiceBulkRemovalActionRequest);

                    // Only removal results that carry an ErrorMessage produce a warning; results
                    // without one add nothing.
                    foreach (var bulkSafeIdAppTokenRemovalResult in bulkSafeIdAppTokenRemovalResults.Where(x => x.ErrorMessage != null))
                    {
                        // Single requires exactly one request per RequestId in the batch;
                        // otherwise it throws inside this try and drops into the catch below.
                        var request = azureAdBulkTokenUnassignmentRequest.BulkTokenRequests.Single(x => x.RequestId == bulkSafeIdAppTokenRemovalResult.RequestId);

                        var warningResult = new BulkTokenActionResult
                        {
                            Upn = request.Upn,
                            ManufacturerCode = request.ManufacturerCode,
                            ModelCode = request.ModelCode,
                            ProductCode = request.ProductCode,
                            SerialNumber = request.SerialNumber,
                            Warning = "Unable to remove token from SafeID App service. " + bulkSafeIdAppTokenRemovalResult.ErrorMessage,
                            RequestId = request.RequestId,
                            AssetNumber = request.AssetNumber
                        };
                        result.BulkTokenActionResultWarnings.Add(warningResult);
                    }
                }
                catch
                {
                    // Any exception from the bulk removal is discarded. Every queued removal then
                    // gets the same generic warning, including ones that may have been reported
                    // before the exception.
                    foreach (var removalRequest in safeIdServiceBulkRemovalActionRequest.RemovalRequests)
                    {
                        var request = azureAdBulkTokenUnassignmentRequest.BulkTokenRequests.Single(x => x.RequestId == removalRequest.RequestId);

                        var warningResult = new BulkTokenActionResult
                        {
                            Upn = request.Upn,
                            ManufacturerCode = request.ManufacturerCode,
                            ModelCode = request.ModelCode,
                            ProductCode = request.ProductCode,
                            SerialNumber = request.SerialNumber,
                            Warning = "Unable to remove token from SafeID App service due to an unexpected error.",
                            RequestId = request.RequestId,
                            AssetNumber = request.AssetNumber
                        };
                        result.BulkTokenActionResultWarnings.Add(warningResult);
                    }
                }
            }

            // The activity log receives warnings first, then failures, then successes. Warnings
            // and failures are both logged with ErrorType.UnknownErrorType.
            foreach (var warningResult in result.BulkTokenActionResultWarnings)
            {
                await _activityLogService.Log(identitySource.OrgId, azureAdBulkTokenUnassignmentRequest.NameOfUserMakingRequest, warningResult.Upn, identitySource.IdentitySourceId, azureAdBulkTokenUnassignmentRequest.ServiceType, $"The warning, {warningResult.Warning}, occured when Token {warningResult.SerialNumber} was unassigned from user {warningResult.Upn}.", ErrorType.UnknownErrorType, ActivityType.BulkUnassignment);
            }

            foreach (var failedResult in result.FailedBulkTokenActionResults)
            {
                await _activityLogService.Log(identitySource.OrgId, azureAdBulkTokenUnassignmentRequest.NameOfUserMakingRequest, failedResult.Upn, identitySource.IdentitySourceId, azureAdBulkTokenUnassignmentRequest.ServiceType, $"Token {failedResult.SerialNumber} was not unassigned from user {failedResult.Upn}.{failedResult.Error}", ErrorType.UnknownErrorType, ActivityType.BulkUnassignment);
            }

            // A request is logged as a success only if it has neither a failure nor a warning
            // entry, so warned requests appear in the log only as warnings.
            foreach (var successResult in azureAdBulkTokenUnassignmentRequest.BulkTokenRequests.Where(x => !result.FailedBulkTokenActionResults.Any(f => f.RequestId == x.RequestId) && !result.BulkTokenActionResultWarnings.Any(w => w.RequestId == x.RequestId)))
            {
                await _activityLogService.Log(identitySource.OrgId, azureAdBulkTokenUnassignmentRequest.NameOfUserMakingRequest, successResult.Upn, identitySource.IdentitySourceId, azureAdBulkTokenUnassignmentRequest.ServiceType, "Token " + successResult.SerialNumber + " was unassigned from user " + successResult.Upn, ErrorType.Success, ActivityType.BulkUnassignment);
            }

            result.NumberOfFailedRequests = result.FailedBulkTokenActionResults.Count;

            // Warned requests still count as successful. For example, 10 requests with 2 failure
            // entries and 1 warning give 2 failed, 8 successful and 1 warning, and the warned
            // request is one of the 8.
            result.NumberOfSuccessfulRequests = result.NumberOfRequestsProcessed - result.NumberOfFailedRequests;

            result.NumberOfRequestWarnings = result.BulkTokenActionResultWarnings.Count;

            // The finished event carries the full report as TaskReport and is the method's only
            // output.
            OnTaskProgress!(this, new ProgressEventArgs() { Finished = true, Message = "Bulk Unassignment complete", TaskReport = result });
        }



        /// <summary>
        /// Generate QR codes for tokens assigned to users in Azure AD
        /// </summary>

        public async Task GenerateAdTokenSafeIdQrCode(AzureAdTokenSafeIdQrCodeRequest request)
        {
            // Everything after this event runs inside a try, so a failure at any step ends in a
            // finished error event rather than an exception.
            OnTaskProgress!(this, new ProgressEventArgs() { Finished = false, Message = "Started SafeID QR Code Generation Process" });

            try
            {
                var otpTokenPolicySpecification = new OtpTokenPolicyByOrgIdSpecification(request.OrgId);

                // FirstAsync expects the organisation to have an OTP token policy; if it has none,
                // the error reaches the catch below.
                var otpTokenPolicy = await _asyncOtpTokenPolicyRepository.FirstAsync(otpTokenPolicySpecification);

                var organisation = await _asyncOrganisationRepository.GetByIdAsync(request.OrgId);

                var identitySourceDao = await _asyncIdentitySourceRepository.GetByIdAsync(request.IdentitySourceId);
                var identitySource = (AzureAdIdentitySource)identitySourceDao;
                if (identitySource.OrgId != request.OrgId)
                {
                    throw new ArgumentException("User Directory not part of Organisation!");
                }

                AzureAdUser? adUser;

                // A non-blank Upn takes precedence. Otherwise the user is looked up by UserUuid,
                // which is then assumed to be non-null.
                if (!string.IsNullOrWhiteSpace(request.Upn))
                {
                    adUser = await _azureADService.GetUserFromAzureAD(identitySource, request.Upn);
                }
                else
                {
                    adUser = await _azureADService.GetUserFromAzureById(identitySource, request.UserUuid!);
                }

                if (adUser is null)
                {
                    throw new ArgumentException("User not found in Entra");
                }

                // The "CQR" permission is checked against the Azure user before any token lookup.
                if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, adUser, "CQR"))
                {
                    throw new AuthorizationException("You are not authorized to create QR Codes for this user");
                }

                Token? token;

                // A supplied TokenId is used directly. Without one, the token is found by
                // organisation, serial number and AzureTokenManufacturer, and no match yields
                // null.
                if (!request.TokenId.HasValue)
                {
                    var tokenSpecification = new TokenSpecification(request.OrgId, request.SerialNumber, request.AzureTokenManufacturer);

                    token = await _asyncTokenRepository.SingleOrDefaultAsync(tokenSpecification);
                }
                else
                {
                    token = await _asyncTokenRepository.GetByIdAsync(request.TokenId.Value);
                }

                if (token is not null)
                {
                    // The OATH view of the token is loaded with its product. The QR call below
                    // casts that product to OathOtpTokenProduct, so a non-OATH product ends in the
                    // error event.
                    var oathToken = await _oathTokenRepository.GetOathOtpTokenWithTokenProduct(token.TokenId);


                    OnTaskProgress!(this, new ProgressEventArgs() { Finished = false, Message = "Token Found" });

                    if (!identitySource.UseNewApi)
                    {
                        // The older API path asks by the found user's Upn, so a lookup by
                        // UserUuid works as well.
                        if (!(await _azureADTokenService.GetAdUserTokens(identitySource, adUser.Upn, request.UserIdMakingRequest, request.AzureKeyVaultId)).Any(x => x.SerialNumber == token.SerialNumber))
                        {
                            throw new ArgumentException("Token not assigned to user in Azure");
                        }
                    }
                    else
                    {
                        // The newer API checks the assignment with one call by Upn and serial
                        // number, instead of listing the user's tokens.
                        if (!await _azureAdV2TokenService.IsTokenAssignedToUser(identitySource, adUser.Upn, token.SerialNumber))
                        {
                            throw new ArgumentException("Token not assigned to user in Azure");
                        }
                    }

                    OnTaskProgress!(this, new ProgressEventArgs() { Finished = false, Message = "Generating SafeID QR Code" });

                    // The found user's Upn is passed twice, as the user name and as the label.
                    var safeIdResult = _safeIdService.GetQrCodeImageBase64String(oathToken, (OathOtpTokenProduct)oathToken.TokenProduct, organisation, adUser.Upn, otpTokenPolicy, adUser.Upn);

                    // The base64 QR image is delivered as the TaskReport of the finished event.
                    OnTaskProgress!(this, new ProgressEventArgs() { Finished = true, Message = "SafeID QR Code Generated", TaskReport = safeIdResult });
                }
                else
                {
                    // A missing token ends here with "Token not found in STS", which the catch
                    // turns into the error event.
                    throw new ArgumentException("Token not found in STS");
                }
            }
            catch (Exception ex)
            {
                // The message is prefixed with "Error: " and the Error flag is set. The exception
                // itself is not rethrown or logged.
                OnTaskProgress!(this, new ProgressEventArgs() { Finished = true, Message = "Error: " + ex.Message, Error = true });
            }

        }

    }
}
