/*
 * Removes token assignments from Salesforce users in bulk for one organisation, reporting progress
 * through OnTaskProgress and writing activity log entries as it goes. After a single license
 * check, the requests pass through a series of filters: product resolution, duplicate UPN,
 * duplicate serial or asset number, user lookup and permission, and token and assignment lookup. A
 * request that fails any filter is added to result.FailedBulkTokenActionResults, and later stages
 * skip every RequestId already in that list. The surviving requests go to Salesforce in one batch.
 * Each success has its local assignment deleted and can optionally be queued for removal through
 * _safeIdService, and problems there become warnings rather than failures. Finally every failure,
 * warning and plain success is logged, the counts are computed, and a finished progress event
 * carries the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.EventArguments;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;
using Ardalis.Specification;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ApplicationCore.Services;

public partial class UserTokenAssignmentService : IUserTokenAssignmentService
{
    /// <summary>
    /// Nothing is returned. The outcome goes out only through the last OnTaskProgress event's
    /// TaskReport and the activity log. RequestId is the identity of each item across every stage,
    /// so items that share a RequestId are treated as one when deciding what to skip or log.
    /// </summary>
    public async Task BulkSalesForceTokenUnassignment(
        SalesForceBulkTokenUnassignmentRequest salesForceBulkTokenUnassignmentRequest)
    {
        // The delegate is called with Invoke rather than ?.Invoke, so a handler must be attached
        // before this method runs, or the call throws NullReferenceException.
        OnTaskProgress.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Bulk Unassignment started" });
        await _activityLogService.Log(salesForceBulkTokenUnassignmentRequest.OrgId, salesForceBulkTokenUnassignmentRequest.NameOfUserMakingRequest, "",
            salesForceBulkTokenUnassignmentRequest.IdentitySourceId, salesForceBulkTokenUnassignmentRequest.ServiceType,
            "Bulk Unassignment Started", ErrorType.Success, ActivityType.BulkUnassignment);

        // There is one license check for the whole batch. AdminConsole requests check
        // SalesforceAdminUnassignSingle, and every other ServiceType checks
        // SalesforceSelfUnassignSingle. What counts as enough is decided inside _licenseService.
        if (!await _licenseService.DoesOrganisationHaveEnoughLicenses(salesForceBulkTokenUnassignmentRequest.OrgId,
                salesForceBulkTokenUnassignmentRequest.ServiceType == ServiceType.AdminConsole ? 
                LicenseType.SalesforceAdminUnassignSingle : 
                LicenseType.SalesforceSelfUnassignSingle))
        {
            await _activityLogService.Log(salesForceBulkTokenUnassignmentRequest.OrgId, salesForceBulkTokenUnassignmentRequest.NameOfUserMakingRequest,
                "", salesForceBulkTokenUnassignmentRequest.IdentitySourceId, salesForceBulkTokenUnassignmentRequest.ServiceType,
                "Organisation does not have enough license to perform this action", ErrorType.InsufficientLicensesError,
                ActivityType.BulkUnassignment);
            // The early exit still raises a finished event with an empty BulkTokensActionResult,
            // so listeners are not left waiting. No request is looked at and no per-request log is
            // written.
            OnTaskProgress.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = true,
                    Message = "Your organisation does not have enough licenses to perform this action",
                    TaskReport = new BulkTokensActionResult()
                });
            return;
        }

        // The organisation is used only to build the bulk removal request near the end.
        var organisation = await _asyncOrganisationRepository.GetByIdAsync(salesForceBulkTokenUnassignmentRequest.OrgId);
        // All token products are loaded once, so matching each request to its product happens in
        // memory rather than as one query per request.
        var tokenProducts = await _asyncTokenProductRepository.ListAllAsync();
        var result = new BulkTokensActionResult();
        result.TokenIdentifierType = salesForceBulkTokenUnassignmentRequest.TokenIdentifierType;
        // This is the raw request count, including items that later fail. The success count at the
        // end is derived from it by subtraction.
        result.NumberOfRequestsProcessed = salesForceBulkTokenUnassignmentRequest.BulkTokenRequests.Count;

        // Only serial-number requests need a resolved product, because the token lookup by serial
        // also filters on TokenProductId. Asset-number requests keep whatever TokenProductId they
        // arrived with.
        if (salesForceBulkTokenUnassignmentRequest.TokenIdentifierType == TokenIdentifierType.SerialNumber)
        {
            foreach (var request in salesForceBulkTokenUnassignmentRequest.BulkTokenRequests)
            {
                // Matching ignores case on all three codes and trims only the request side.
                // SingleOrDefault throws InvalidOperationException if two loaded products share
                // all three codes. Nothing here catches that, so it would leave the method.
                var tokenProduct = tokenProducts.Where(x =>
                    x.ManufacturerCode.ToLower() == request.ManufacturerCode.Trim().ToLower() &&
                    x.ProductCode.ToLower() == request.ProductCode.Trim().ToLower() &&
                    x.ModelCode.ToLower() == request.ModelCode.Trim().ToLower()).SingleOrDefault();

                if (tokenProduct == null)
                {
                    var failedResult = new BulkTokenActionResult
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
                    result.FailedBulkTokenActionResults.Add(failedResult);
                    // A request that failed here stays in BulkTokenRequests. The later stages
                    // exclude it because its RequestId is now in the failed list.
                    continue;
                }

                // This writes onto the caller's request object. The duplicate-serial grouping and
                // the token lookup below read the resolved id from it.
                request.TokenProductId = tokenProduct.TokenProductId;
            }
        }


        // UPNs are compared as exact strings, without trimming or case folding, and the grouping
        // includes requests that already failed. For example, UPNs "a", "a", "b" give ["a"], and
        // both "a" requests fail below. Later code maps each lookup result back with Single on
        // Upn, which relies on every remaining UPN being unique.
        var upnsThatAreDuplicated = salesForceBulkTokenUnassignmentRequest.BulkTokenRequests
            .GroupBy(x => x.Upn)
            .Where(g => g.Count() > 1)
            .Select(x => x.Key).ToList();

        // The RequestId check means each request gets at most one failure entry. The first reason
        // found is the one reported.
        foreach (var request in salesForceBulkTokenUnassignmentRequest.BulkTokenRequests.Where(x =>
                     upnsThatAreDuplicated.Contains(x.Upn) &&
                     !result.FailedBulkTokenActionResults.Any(n => n.RequestId == x.RequestId)))
        {
            var failedResult = new BulkTokenActionResult
            {
                Upn = request.Upn,
                ManufacturerCode = request.ManufacturerCode,
                ModelCode = request.ModelCode,
                ProductCode = request.ProductCode,
                SerialNumber = request.SerialNumber,
                Error = "Duplicate UPN",
                RequestId = request.RequestId,
                AssetNumber = request.AssetNumber
            };
            result.FailedBulkTokenActionResults.Add(failedResult);
        }

        // Any identifier type other than the two handled here throws NotImplementedException. That
        // exception leaves the method after the "started" event and log entry have already been
        // written.
        switch (salesForceBulkTokenUnassignmentRequest.TokenIdentifierType)
        {
            case TokenIdentifierType.SerialNumber:
                // The key pairs the serial with the resolved product id, so the same serial under
                // two different products is not a duplicate. For example, ("123", product 5) twice
                // fails both requests, while ("123", 5) and ("123", 6) both continue.
                var duplicateProductSerials = salesForceBulkTokenUnassignmentRequest.BulkTokenRequests
                    .GroupBy(x => new { x.SerialNumber, x.TokenProductId })
                    .Where(g => g.Count() > 1)
                    .Select(n => n.Key).ToList();

                foreach (var request in salesForceBulkTokenUnassignmentRequest.BulkTokenRequests.Where(x =>
                             duplicateProductSerials.Any(dps =>
                                 dps.SerialNumber == x.SerialNumber && dps.TokenProductId == x.TokenProductId) &&
                             !result.FailedBulkTokenActionResults.Any(n => n.RequestId == x.RequestId)))
                {
                    var failedResult = new BulkTokenActionResult
                    {
                        Upn = request.Upn,
                        ManufacturerCode = request.ManufacturerCode,
                        ModelCode = request.ModelCode,
                        ProductCode = request.ProductCode,
                        SerialNumber = request.SerialNumber,
                        Error = "Duplicate Token Product/Serial",
                        RequestId = request.RequestId,
                        AssetNumber = request.AssetNumber
                    };
                    result.FailedBulkTokenActionResults.Add(failedResult);
                }

                break;
            case TokenIdentifierType.AssetNumber:
                // A one-property anonymous type compares by value, so this groups on the exact
                // AssetNumber string. Both or all copies of a repeated asset number fail.
                var duplicateAssetNumbers = salesForceBulkTokenUnassignmentRequest.BulkTokenRequests
                    .GroupBy(x => new { x.AssetNumber })
                    .Where(g => g.Count() > 1)
                    .Select(n => n.Key).ToList();

                foreach (var request in salesForceBulkTokenUnassignmentRequest.BulkTokenRequests.Where(x =>
                             duplicateAssetNumbers.Any(dps =>
                                 x.AssetNumber == dps.AssetNumber) &&
                             !result.FailedBulkTokenActionResults.Any(n => n.RequestId == x.RequestId)))
                {
                    var failedResult = new BulkTokenActionResult
                    {
                        Upn = request.Upn,
                        ManufacturerCode = request.ManufacturerCode,
                        ModelCode = request.ModelCode,
                        ProductCode = request.ProductCode,
                        SerialNumber = request.SerialNumber,
                        Error = "Duplicate asset number",
                        AssetNumber = request.AssetNumber,
                        RequestId = request.RequestId
                    };
                    result.FailedBulkTokenActionResults.Add(failedResult);
                }

                break;
            default:
                throw new NotImplementedException();
        }
        
        // The identity source is cast to SalesForceIdentitySource for both Salesforce calls. If
        // the record is of another kind, the cast throws InvalidCastException.
        var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(salesForceBulkTokenUnassignmentRequest.IdentitySourceId);

        // This dictionary holds only users who passed both lookup and permission. It acts as the
        // gate for the token stage, and it is read again for the second permission check after
        // unassignment.
        var salesForceUsersByUsername = new Dictionary<string, SalesForceUser>();
        //Need to check if user is in an organisation by making a SF query using the list of UPNs in the request
        var requestsStillRequiringAction = salesForceBulkTokenUnassignmentRequest.BulkTokenRequests.Where(x =>
            !result.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId)).ToList();
        // One batched lookup covers the UPNs of every request not yet failed. Because duplicate
        // UPNs were failed above, each UPN is sent once.
        var userLookupResults = await _salesForceService.BulkSalesForceUserLookup((SalesForceIdentitySource)identitySource,
            requestsStillRequiringAction.Select(x => x.Upn).ToList());
        // Each lookup result is tied back to its request by Username matching Upn exactly. Single
        // throws if a returned username matches no remaining request, and that exception is not
        // caught here.
        foreach (var userLookupResult in userLookupResults)
            if (!string.IsNullOrWhiteSpace(userLookupResult.Error) || userLookupResult.SalesForceUser == null)
            {
                // A result with neither a user nor an error message is reported with the default
                // "User not found in Sales Force" text.
                var errorStatement = string.IsNullOrWhiteSpace(userLookupResult.Error) ? "User not found in Sales Force" : userLookupResult.Error;
                var unassignmentRequest = requestsStillRequiringAction.Single(x => x.Upn == userLookupResult.Username);
                var failedResult = new BulkTokenActionResult()
                {
                    Upn = unassignmentRequest.Upn,
                    ManufacturerCode = unassignmentRequest.ManufacturerCode,
                    ModelCode = unassignmentRequest.ModelCode,
                    ProductCode = unassignmentRequest.ProductCode,
                    SerialNumber = unassignmentRequest.SerialNumber,
                    Error = errorStatement,
                    RequestId = unassignmentRequest.RequestId,
                    AssetNumber = unassignmentRequest.AssetNumber
                };
                result.FailedBulkTokenActionResults.Add(failedResult);
            }
            else if (!await PermissionsHelper.CanUserOperateResource(
                         salesForceBulkTokenUnassignmentRequest.PermissionsClaimValue, userLookupResult.SalesForceUser,
                         "USN"))
            {
                // This branch runs when PermissionsHelper denies the claim for this user under the
                // "USN" value. The request fails and the user is not added to the dictionary.
                var unassignmentRequest = requestsStillRequiringAction.Single(x => x.Upn == userLookupResult.Username);
                var failedResult = new BulkTokenActionResult()
                {
                    Upn = unassignmentRequest.Upn,
                    ManufacturerCode = unassignmentRequest.ManufacturerCode,
                    ModelCode = unassignmentRequest.ModelCode,
                    ProductCode = unassignmentRequest.ProductCode,
                    SerialNumber = unassignmentRequest.SerialNumber,
                    Error = "You are not authorised to unassign tokens from this user",
                    RequestId = unassignmentRequest.RequestId,
                    AssetNumber = unassignmentRequest.AssetNumber
                };
                result.FailedBulkTokenActionResults.Add(failedResult);
            }
            else
            {
                // Add throws on a repeated key. This does not happen for request UPNs because
                // duplicates were already removed.
                salesForceUsersByUsername.Add(userLookupResult.Username, userLookupResult.SalesForceUser);
            }

        // The list is rebuilt so the token stage sees only requests that survived the lookup and
        // permission checks.
        requestsStillRequiringAction = salesForceBulkTokenUnassignmentRequest.BulkTokenRequests.Where(x =>
            !result.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId)).ToList();
        // Each tuple keeps the user, the stored assignment and the original request together, so
        // the batched Salesforce results can later be matched back by RequestId.
        var unassignmentRequests =
            new List<Tuple<SalesForceUser, TokenAssignment, BulkTokenRequest>>();
        foreach (var tokenUnassignmentRequest in requestsStillRequiringAction)
            try
            {
                // If the lookup returned nothing for this UPN, the indexer throws
                // KeyNotFoundException. The outer catch turns that exception's message into the
                // request's Error.
                var salesForceUser = salesForceUsersByUsername[tokenUnassignmentRequest.Upn];
                if (salesForceUser == null)
                {
                    throw new ApplicationException("User not found in Sales Force");
                }

                // The inner try exists to turn the InvalidOperationException that Single-style
                // lookups raise on no match, or on several matches, into the fixed "Token not
                // found in STS!" message. Other exceptions pass to the outer catch unchanged.
                int? tokenId = null;
                try
                {
                    Token? token = null;
                    switch (salesForceBulkTokenUnassignmentRequest.TokenIdentifierType)
                    {
                        case TokenIdentifierType.SerialNumber:
                            // The serial lookup is scoped to the organisation and to the
                            // TokenProductId resolved earlier.
                            token = await _asyncTokenRepository.SingleAsync(
                                new TokenFilterSpecification(salesForceBulkTokenUnassignmentRequest.OrgId,
                                    tokenUnassignmentRequest.SerialNumber,
                                    tokenUnassignmentRequest.TokenProductId));
                            break;
                        case TokenIdentifierType.AssetNumber:
                            token = await _asyncTokenRepository.SingleAsync(new TokenByOrgIdAndAssetNumberWithProductSpecification(
                                salesForceBulkTokenUnassignmentRequest.OrgId,
                                tokenUnassignmentRequest.AssetNumber));
                            // The asset-number specification brings the TokenProduct along with
                            // the token, and only OATH OTP tokens are allowed. This
                            // ArgumentException is not an InvalidOperationException, so its own
                            // message reaches the failure record.
                            if (token.TokenProduct.TokenProductType != TokenProductType.OathOtpToken)
                            {
                                throw new ArgumentException("Token found is not an OATH token");    
                            }

                            break;
                        default:
                            throw new ArgumentException("Unknown token identifier type");
                    }
                    tokenId = token.TokenId;
                }
                catch (InvalidOperationException)
                {
                    throw new ApplicationException("Token not found in STS!");
                }
                
                // The assignment must match the token, this identity source and the Salesforce
                // user's Id. FirstOrDefault takes the first of several matches instead of
                // throwing.
                var tokenAssignment = await _asyncTokenAssignmentRepository.FirstOrDefaultAsync(
                    new TokenAssignmentByIdentitySourceIdAndUserUuidAndTokenIdSpecification(tokenId.Value,
                        identitySource.IdentitySourceId, salesForceUser.Id));
                if (tokenAssignment == null)
                {
                    throw new ArgumentException("Token Assignment not found in STS");
                }
                unassignmentRequests.Add(new Tuple<SalesForceUser, TokenAssignment, BulkTokenRequest>(salesForceUser,
                    tokenAssignment,
                    tokenUnassignmentRequest));
            }
            catch (Exception exception)
            {
                // Any exception in this per-request block becomes a failure carrying its message.
                // A failed request is never added to unassignmentRequests, so it is not sent to
                // Salesforce.
                var failedResult = new BulkTokenActionResult()
                {
                    Upn = tokenUnassignmentRequest.Upn,
                    ManufacturerCode = tokenUnassignmentRequest.ManufacturerCode,
                    ModelCode = tokenUnassignmentRequest.ModelCode,
                    ProductCode = tokenUnassignmentRequest.ProductCode,
                    SerialNumber = tokenUnassignmentRequest.SerialNumber,
                    Error = exception.Message,
                    RequestId = tokenUnassignmentRequest.RequestId,
                    AssetNumber = tokenUnassignmentRequest.AssetNumber
                };
                result.FailedBulkTokenActionResults.Add(failedResult);
                _logger.LogDebug("Error: " + exception.Message);
            }

        requestsStillRequiringAction = salesForceBulkTokenUnassignmentRequest.BulkTokenRequests.Where(x =>
            !result.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId)).ToList();

        // One entry is built per tuple. Its RequestId is used to match results back, and the
        // assignment's ExternalTokenId is what is sent as SalesForceTokenId.
        var sfRequests = new List<SalesForceBulkVersionTokenUnassingmentRequest>();
        foreach (var unassignmentRequest in unassignmentRequests)
        {
            sfRequests.Add(new SalesForceBulkVersionTokenUnassingmentRequest()
            {
                RequestId = unassignmentRequest.Item3.RequestId,
                SalesForceTokenId = unassignmentRequest.Item2.ExternalTokenId
            });
        }

        // A single batched call covers every prepared request. Its results are expected to carry
        // the RequestIds that were sent.
        var bulkUnassignmentResults = await _salesForceService.BulkTokenUnassignment((SalesForceIdentitySource)identitySource, sfRequests);

        // Removal entries are collected across the loop below and sent in one call afterwards.
        var safeIdServiceBulkRemovalActionRequest = new SafeIdServiceBulkRemovalActionRequest(organisation);
        foreach (var unassignmentResult in bulkUnassignmentResults)
        {
            // This Single sits outside the try. A result whose RequestId matches no tuple, or
            // matches more than one, throws out of the method.
            var unassignmentRequest =
                unassignmentRequests.Single(x => x.Item3.RequestId == unassignmentResult.RequestId);
            try
            {
                // A null or whitespace ErrorMessage is treated as success on the Salesforce side.
                if (string.IsNullOrWhiteSpace(unassignmentResult.ErrorMessage))
                {
                    // The token id is read from the assignment before the record is deleted, so
                    // the removal entry can still use it.
                    var tokenId = unassignmentRequest.Item2.TokenId;

                    // A failed local delete is only logged. The request still counts as successful
                    // because Salesforce already reported the unassignment.
                    try
                    {
                        await _asyncTokenAssignmentRepository.DeleteAsync(unassignmentRequest.Item2);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Error occured whilst deleting token assignment db record");
                    }

                    // Removal is optional and goes through a second permission check under "RAT".
                    // A denial becomes a warning, not a failure, because the unassignment itself
                    // has already gone through.
                    if (salesForceBulkTokenUnassignmentRequest.RemoveTokensFromSafeIdAppService)
                    {
                        if (!await PermissionsHelper.CanUserOperateResource(
                                salesForceBulkTokenUnassignmentRequest.PermissionsClaimValue,
                                salesForceUsersByUsername[unassignmentRequest.Item3.Upn],
                                "RAT"))
                        {
                            var failedResult = new BulkTokenActionResult()
                            {
                                Upn = unassignmentRequest.Item3.Upn,
                                ManufacturerCode = unassignmentRequest.Item3.ManufacturerCode,
                                ModelCode = unassignmentRequest.Item3.ModelCode,
                                ProductCode = unassignmentRequest.Item3.ProductCode,
                                SerialNumber = unassignmentRequest.Item3.SerialNumber,
                                Warning = "You are not authorized to remove Tokens from this users SafeID App",
                                RequestId = unassignmentRequest.Item3.RequestId,
                                AssetNumber = unassignmentRequest.Item3.AssetNumber
                            };
                            result.BulkTokenActionResultWarnings.Add(failedResult);
                        }
                        else
                        {
                            // The removal entry carries the token id and the Salesforce user's Id
                            // as UserUUID, keyed by RequestId so warnings can be mapped back.
                            safeIdServiceBulkRemovalActionRequest.RemovalRequests.Add(
                                new SafeIdServiceBulkRemovalRequest
                                {
                                    RequestId = unassignmentRequest.Item3.RequestId,
                                    TokenId = tokenId,
                                    UserUUID = unassignmentRequest.Item1.Id
                                });
                        }
                    }
                }
                else
                {
                    // A Salesforce-side error fails the request, and the local assignment record
                    // is left in place.
                    var failedResult = new BulkTokenActionResult()
                    {
                        Upn = unassignmentRequest.Item3.Upn,
                        ManufacturerCode = unassignmentRequest.Item3.ManufacturerCode,
                        ModelCode = unassignmentRequest.Item3.ModelCode,
                        ProductCode = unassignmentRequest.Item3.ProductCode,
                        SerialNumber = unassignmentRequest.Item3.SerialNumber,
                        RequestId = unassignmentRequest.Item3.RequestId,
                        Error = unassignmentResult.ErrorMessage,
                        AssetNumber = unassignmentRequest.Item3.AssetNumber
                    };
                    result.FailedBulkTokenActionResults.Add(failedResult);
                    _logger.LogDebug("Error: " + unassignmentResult.ErrorMessage);
                }
            }
            catch (Exception exception)
            {
                // Any exception from the steps above is reported as a failure, with a fixed prefix
                // in front of the exception message.
                var failedResult = new BulkTokenActionResult()
                {
                    Upn = unassignmentRequest.Item3.Upn,
                    ManufacturerCode = unassignmentRequest.Item3.ManufacturerCode,
                    ModelCode = unassignmentRequest.Item3.ModelCode,
                    ProductCode = unassignmentRequest.Item3.ProductCode,
                    SerialNumber = unassignmentRequest.Item3.SerialNumber,
                    Error = "Error occured during token Unassignment. " + exception.Message,
                    RequestId = unassignmentRequest.Item3.RequestId,
                    AssetNumber = unassignmentRequest.Item3.AssetNumber
                };
                result.FailedBulkTokenActionResults.Add(failedResult);
                _logger.LogDebug("Error: " + exception.Message);
            }
        }

        // When removal is enabled, the bulk call is made even if no entries were queued.
        if (salesForceBulkTokenUnassignmentRequest.RemoveTokensFromSafeIdAppService)
        {
            try
            {
                var removalResults = await _safeIdService.BulkSafeIdAppTokenRemoval(safeIdServiceBulkRemovalActionRequest);
                // Only results whose ErrorMessage is non-null become warnings, so an empty string
                // counts as success here. Each result is mapped back to its original request by
                // RequestId.
                foreach (var bulkSafeIdAppTokenRemovalResult in removalResults.Where(x => x.ErrorMessage != null))
                {
                    var unassignmentRequest = salesForceBulkTokenUnassignmentRequest.BulkTokenRequests.Single(x =>
                        x.RequestId == bulkSafeIdAppTokenRemovalResult.RequestId);
                    var failedResult = new BulkTokenActionResult()
                    {
                        Upn = unassignmentRequest.Upn,
                        ManufacturerCode = unassignmentRequest.ManufacturerCode,
                        ModelCode = unassignmentRequest.ModelCode,
                        ProductCode = unassignmentRequest.ProductCode,
                        SerialNumber = unassignmentRequest.SerialNumber,
                        Warning = "Unable to remove token from SafeID App service. " +
                                  bulkSafeIdAppTokenRemovalResult.ErrorMessage,
                        RequestId = unassignmentRequest.RequestId,
                        AssetNumber = unassignmentRequest.AssetNumber
                    };
                    result.BulkTokenActionResultWarnings.Add(failedResult);
                }
            }
            catch
            {
                // If the bulk call itself throws, every queued entry gets the same generic
                // warning. The exception is not logged.
                foreach (var removalRequest in safeIdServiceBulkRemovalActionRequest.RemovalRequests)
                {
                    var unassignmentRequest = salesForceBulkTokenUnassignmentRequest.BulkTokenRequests.Single(x =>
                        x.RequestId == removalRequest.RequestId);
                    var failedResult = new BulkTokenActionResult()
                    {
                        Upn = unassignmentRequest.Upn,
                        ManufacturerCode = unassignmentRequest.ManufacturerCode,
                        ModelCode = unassignmentRequest.ModelCode,
                        ProductCode = unassignmentRequest.ProductCode,
                        SerialNumber = unassignmentRequest.SerialNumber,
                        Warning = "Unable to remove token from SafeID App service due to an unexpected error.",
                        RequestId = unassignmentRequest.RequestId,
                        AssetNumber = unassignmentRequest.AssetNumber
                    };
                    result.BulkTokenActionResultWarnings.Add(failedResult);
                }
            }
        }

        // These log entries use the identity source's OrgId, not the request's OrgId, and warnings
        // are written with ErrorType.UnknownErrorType.
        foreach (var bulkTokenActionResult in result.BulkTokenActionResultWarnings)
        {
            await _activityLogService.Log(
                identitySource.OrgId, salesForceBulkTokenUnassignmentRequest.NameOfUserMakingRequest, bulkTokenActionResult.Upn,
                identitySource.IdentitySourceId, salesForceBulkTokenUnassignmentRequest.ServiceType,
                $"The warning, {bulkTokenActionResult.Warning}, occured when Token {bulkTokenActionResult.SerialNumber} was unassigned from user {bulkTokenActionResult.Upn}.",
                ErrorType.UnknownErrorType, ActivityType.BulkUnassignment);
        }

        // The error text is appended straight after the full stop, with no space between them.
        foreach (var bulkTokenActionResult in result.FailedBulkTokenActionResults)
        {
            await _activityLogService.Log(
                identitySource.OrgId, salesForceBulkTokenUnassignmentRequest.NameOfUserMakingRequest, bulkTokenActionResult.Upn,
                identitySource.IdentitySourceId, salesForceBulkTokenUnassignmentRequest.ServiceType,
                $"Token {bulkTokenActionResult.SerialNumber} was not unassigned from user {bulkTokenActionResult.Upn}.{bulkTokenActionResult.Error}",
                ErrorType.UnknownErrorType, ActivityType.BulkUnassignment);
        }

        // A request with neither a failure nor a warning is logged as a success. The message names
        // SerialNumber even for asset-number requests.
        foreach (var bulkTokenRequest in salesForceBulkTokenUnassignmentRequest.BulkTokenRequests.Where(x =>
                     !result.FailedBulkTokenActionResults.Any(f => f.RequestId == x.RequestId) &&
                     !result.BulkTokenActionResultWarnings.Any(w => w.RequestId == x.RequestId)))
        {
            await _activityLogService.Log(
                identitySource.OrgId, salesForceBulkTokenUnassignmentRequest.NameOfUserMakingRequest, bulkTokenRequest.Upn,
                identitySource.IdentitySourceId, salesForceBulkTokenUnassignmentRequest.ServiceType,
                $"Token " + bulkTokenRequest.SerialNumber + " was unassigned from user " + bulkTokenRequest.Upn,
                ErrorType.Success, ActivityType.BulkUnassignment);
        }

        // Warnings are counted separately from successes. For example, 10 processed with 3
        // failures and 2 warnings gives 10 - (3 + 2) = 5 successful.
        result.NumberOfRequestWarnings = result.BulkTokenActionResultWarnings.Count;
        result.NumberOfFailedRequests = result.FailedBulkTokenActionResults.Count;
        result.NumberOfSuccessfulRequests = result.NumberOfRequestsProcessed -
                                            (result.NumberOfFailedRequests + result.NumberOfRequestWarnings);
        // The finished event carries the full report, and it is the only way the result leaves
        // this method.
        OnTaskProgress.Invoke(this,
            new ProgressEventArgs { Finished = true, Message = "Bulk Unassignment complete", TaskReport = result });
    }
}
