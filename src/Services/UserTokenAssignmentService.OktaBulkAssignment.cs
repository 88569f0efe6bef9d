/*
 * Assigns OATH OTP tokens in bulk to Okta users, and reports progress and the final tally through
 * OnTaskProgress rather than through a return value. After a licence check, it narrows the request
 * list in stages: product resolution, duplicate UPN and duplicate token checks, Okta user lookup
 * with a permission check, and local token lookup with permission and condition checks. Requests
 * that pass every stage are assigned through the Okta service in batches, saved as TokenAssignment
 * rows, and can then be delivered by QR code email, SafeID app install or both. Every stage
 * filters on the result's failure list by RequestId, so the stages have to run in this order.
 */
namespace ApplicationCore.Services;

using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.EventArguments;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;
using Ardalis.Specification;
using Microsoft.Extensions.Logging;
using OtpNet;
using QRCoder;
using System.Security.Cryptography;

public partial class UserTokenAssignmentService
{
    /// <summary>
    /// The outcome reaches callers only through the final progress event carrying the
    /// BulkTokensActionResult. Exceptions that are not caught here, such as an unsupported
    /// identifier type or a failed SafeID policy lookup, leave the method after the start event has
    /// already fired, and no finished event is raised.
    /// </summary>
    public async Task BulkOktaTokenAssignment(OktaBulkTokenAssignmentRequest oktaBulkTokenAssignmentRequest)
    {
        // The start event fires before any check, so listeners see Finished = false even when the
        // licence check below ends the run at once.
        OnTaskProgress(this, new ProgressEventArgs { Finished = false, Message = "Bulk Assignment started" });

        // The start is written to the activity log with an empty user field, because the entry
        // covers the whole batch and not one user.
        await _activityLogService.Log(oktaBulkTokenAssignmentRequest.OrgId, oktaBulkTokenAssignmentRequest.NameOfUserMakingRequest, "", oktaBulkTokenAssignmentRequest.IdentitySourceId, oktaBulkTokenAssignmentRequest.ServiceType, "Bulk Assignment Started", ErrorType.Success, ActivityType.BulkAssignment);

        // Admin console requests are checked against the AdminConsoleTokenAssignment licence type,
        // and every other service type is checked against TokenAssignment.
        var doesOrganisationHaveEnoughLicenses = await _licenseService.DoesOrganisationHaveEnoughLicenses(oktaBulkTokenAssignmentRequest.OrgId, oktaBulkTokenAssignmentRequest.ServiceType == ServiceType.AdminConsole ? LicenseType.AdminConsoleTokenAssignment : LicenseType.TokenAssignment, false, false);

        if (!doesOrganisationHaveEnoughLicenses)
        {
            await _activityLogService.Log(oktaBulkTokenAssignmentRequest.OrgId, oktaBulkTokenAssignmentRequest.NameOfUserMakingRequest, "", oktaBulkTokenAssignmentRequest.IdentitySourceId, oktaBulkTokenAssignmentRequest.ServiceType, "Organisation does not have enough license to perform this action", ErrorType.InsufficientLicensesError, ActivityType.BulkAssignment);

            // An empty report is attached so listeners always get a TaskReport on completion.
            // Nothing has been processed at this point, so all of its counts stay at their
            // defaults.
            OnTaskProgress(this, new ProgressEventArgs { Finished = true, Message = "Your organisation does not have enough licenses to perform this action", TaskReport = new BulkTokensActionResult() });

            // Returning here skips every lookup and Okta call, and no per-request results are
            // recorded.
            return;
        }

        // Collects only the assignments that succeeded in Okta while a SafeID install type was
        // requested. It drives both the QR code phase and the SafeID app phase at the end.
        var OktaTokenSafeIdBulkRequests = new List<OktaTokenSafeIdBulkRequest>();

        // The organisation is loaded up front but is read only in the SafeID delivery phase, for
        // the policy lookup and the send calls.
        var organisation = await _asyncOrganisationRepository.GetByIdAsync(oktaBulkTokenAssignmentRequest.OrgId);

        // All token products are loaded once so the per-request product matching below runs in
        // memory instead of querying once per row.
        var allTokenProducts = await _asyncTokenProductRepository.ListAllAsync();

        var result = new BulkTokensActionResult();

        result.TokenIdentifierType = oktaBulkTokenAssignmentRequest.TokenIdentifierType;
        // This is the full request count, taken before any filtering. It is the base from which
        // successful requests are later derived.
        result.NumberOfRequestsProcessed = oktaBulkTokenAssignmentRequest.BulkTokenRequests.Count;

        // Product codes only matter when tokens are identified by serial number. Asset numbers
        // identify a token on their own within the organisation.
        if (oktaBulkTokenAssignmentRequest.TokenIdentifierType == TokenIdentifierType.SerialNumber)
        {
            foreach (var request in oktaBulkTokenAssignmentRequest.BulkTokenRequests)
            {
                // The match ignores case. Only the request side is trimmed, so a request code of "
                // AB " matches a stored "ab" but not a stored "ab ". If more than one product
                // matches, SingleOrDefault throws, and nothing in this method catches it.
                var tokenProduct = allTokenProducts.Where(x =>
                        x.ManufacturerCode.ToLower() == request.ManufacturerCode.Trim().ToLower() &&
                        x.ProductCode.ToLower() == request.ProductCode.Trim().ToLower() &&
                        x.ModelCode.ToLower() == request.ModelCode.Trim().ToLower())
                    .SingleOrDefault();

                // An unmatched request fails at once. Its TokenProductId keeps whatever value it
                // already had, and the failure list excludes it from every later stage.
                if (tokenProduct == null)
                {
                    var bulkTokenActionResult = new BulkTokenActionResult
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

                    result.FailedBulkTokenActionResults.Add(bulkTokenActionResult);
                }
                else
                {
                    // The resolved id is written back onto the request object itself. The
                    // duplicate serial grouping and the TokenFilterSpecification lookup further
                    // down both read it from there.
                    request.TokenProductId = tokenProduct.TokenProductId;
                }
            }
        }

        //Get all tokens with duplicate upns and replace List of bulk tokens with duplicates
        var upnsThatAreDuplicated = oktaBulkTokenAssignmentRequest.BulkTokenRequests.GroupBy(x => x.Upn, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(x => x.Key).ToList();

        // Requests that have already failed are skipped, so each RequestId gets at most one
        // failure entry. Every request sharing a duplicated UPN fails, including the first one.
        // The UPN grouping here is case-insensitive.
        foreach (var request in oktaBulkTokenAssignmentRequest.BulkTokenRequests.Where(x => upnsThatAreDuplicated.Contains(x.Upn, StringComparer.OrdinalIgnoreCase) && !result.FailedBulkTokenActionResults.Any(n => n.RequestId == x.RequestId)))
        {
            var bulkTokenActionResult = new BulkTokenActionResult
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

            result.FailedBulkTokenActionResults.Add(bulkTokenActionResult);
        }

        // The identifier type decides what counts as the same token. A serial number is unique
        // only together with its product, while an asset number stands alone.
        switch (oktaBulkTokenAssignmentRequest.TokenIdentifierType)
        {

            case TokenIdentifierType.SerialNumber:

                // The key is an anonymous type, so serial numbers compare case-sensitively and
                // ordinally. For example, two rows with serial "A1" for product 5 both fail, but
                // "A1" for product 5 and "A1" for product 6 both pass. Rows that already failed
                // product matching still take part in the grouping.
                var duplicateProductSerials = oktaBulkTokenAssignmentRequest.BulkTokenRequests.GroupBy(x => new { x.SerialNumber, x.TokenProductId }).Where(g => g.Count() > 1).Select(n => n.Key).ToList();

                // As with duplicate UPNs, every row in a duplicated group fails, unless it already
                // has a failure entry.
                foreach (var request in oktaBulkTokenAssignmentRequest.BulkTokenRequests.Where(x =>
                             duplicateProductSerials.Any(dps => dps.SerialNumber == x.SerialNumber && dps.TokenProductId == x.TokenProductId) &&
                             !result.FailedBulkTokenActionResults.Any(n => n.RequestId == x.RequestId)))
                {
                    var bulkTokenActionResult = new BulkTokenActionResult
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

                    result.FailedBulkTokenActionResults.Add(bulkTokenActionResult);
                }

                break;

            case TokenIdentifierType.AssetNumber:

                // Grouping uses default string equality, so "X1" and "x1" count as different
                // assets. Rows with a null asset number group together and fail as duplicates of
                // one another.
                var duplicateAssetNumbers = oktaBulkTokenAssignmentRequest.BulkTokenRequests.GroupBy(x => new { x.AssetNumber }).Where(g => g.Count() > 1).Select(n => n.Key).ToList();

                foreach (var request in oktaBulkTokenAssignmentRequest.BulkTokenRequests.Where(x =>
                             duplicateAssetNumbers.Any(dps => x.AssetNumber == dps.AssetNumber) &&
                             !result.FailedBulkTokenActionResults.Any(n => n.RequestId == x.RequestId)))
                {
                    var bulkTokenActionResult = new BulkTokenActionResult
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

                    result.FailedBulkTokenActionResults.Add(bulkTokenActionResult);
                }

                break;

            default:

                // Any other identifier type ends the whole run here, after the licence check and
                // the start log entry but before any Okta call.
                throw new NotImplementedException();
        }

        IdentitySourceWithTokenProfilesSpecification identitySpec =
            new IdentitySourceWithTokenProfilesSpecification(oktaBulkTokenAssignmentRequest.IdentitySourceId);

        var identitySource = await _asyncIdentitySourceRepository.SingleAsync(identitySpec);

        // The cast throws InvalidCastException if the identity source is not an Okta source. This
        // method does not catch it.
        OktaIdentitySource oktaIdentitySource = (OktaIdentitySource)identitySource;

        // This is the first of three recomputations of the surviving requests. Each one removes
        // every RequestId that has gained a failure entry since the last.
        var requestsStillRequiringAction = oktaBulkTokenAssignmentRequest.BulkTokenRequests.Where(x => !result.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId)).ToList();

        //get all users by bulk upn request
        List<OktaUserLookupResult> oktaUserLookupResults = await this.GetUsersFromOkta(oktaIdentitySource,
            requestsStillRequiringAction);

        //create dictionary for user logins
        var oktaUsersByLogin = new Dictionary<string, OktaUser>(StringComparer.OrdinalIgnoreCase);

        // Each lookup result either fails its request or adds its user to oktaUsersByLogin. That
        // dictionary is the only way the later stages find the user for a request.
        foreach (var userLookupResult in oktaUserLookupResults)
        {
            // A missing user with no error text falls back to "User not found in okta", so every
            // failure entry carries a message.
            if (!string.IsNullOrWhiteSpace(userLookupResult.Error) || userLookupResult.OktaUser == null)
            {
                var error = string.IsNullOrWhiteSpace(userLookupResult.Error) ? "User not found in okta" : userLookupResult.Error;

                var bulkTokenActionResult = new BulkTokenActionResult
                {
                    Upn = userLookupResult.Request.Upn,
                    ManufacturerCode = userLookupResult.Request.ManufacturerCode,
                    ModelCode = userLookupResult.Request.ModelCode,
                    ProductCode = userLookupResult.Request.ProductCode,
                    SerialNumber = userLookupResult.Request.SerialNumber,
                    Error = error,
                    RequestId = userLookupResult.Request.RequestId,
                    AssetNumber = userLookupResult.Request.AssetNumber
                };

                result.FailedBulkTokenActionResults.Add(bulkTokenActionResult);

                continue;
            }

            // The "ASN" check runs against the Okta user here, and again against the token further
            // down. A request needs both to pass.
            var canUserOperate = await PermissionsHelper.CanUserOperateResource(
                oktaBulkTokenAssignmentRequest.PermissionsClaimValue,
                userLookupResult.OktaUser, "ASN");

            if (!canUserOperate)
            {
                var bulkTokenActionResult = new BulkTokenActionResult
                {
                    Upn = userLookupResult.Request.Upn,
                    ManufacturerCode = userLookupResult.Request.ManufacturerCode,
                    ModelCode = userLookupResult.Request.ModelCode,
                    ProductCode = userLookupResult.Request.ProductCode,
                    SerialNumber = userLookupResult.Request.SerialNumber,
                    Error = $"You are not authorized to assign Tokens to to this User",
                    RequestId = userLookupResult.Request.RequestId,
                    AssetNumber = userLookupResult.Request.AssetNumber
                };

                result.FailedBulkTokenActionResults.Add(bulkTokenActionResult);

                continue;
            }

            // The dictionary ignores case, matching the case-insensitive UPN grouping above. Add
            // throws if two results share a login.
            oktaUsersByLogin.Add(userLookupResult.OktaUser.Profile.Login, userLookupResult.OktaUser);
        }

        requestsStillRequiringAction = oktaBulkTokenAssignmentRequest.BulkTokenRequests.Where(x => !result.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId)).ToList();

        // Each pair holds an Okta user id and a token. The result processing matches pairs back by
        // user id alone.
        var assignmentRequests = new List<Tuple<string, OathOtpToken>>();

        //Get all Token conditions. IF the Conditions are set to cannot be assigned, but the assignment request contains an assignment to that condition, then we need to return a failed action.
        var tokenConditions = await _asyncTokenConditionRepository.ListAllAsync();

        //Get Tokens for assignment requests
        foreach (var request in requestsStillRequiringAction)
        {
            try
            {
                // The indexer throws KeyNotFoundException when a request's UPN is not one of the
                // stored login keys. The outer catch records that as a failure carrying the
                // exception's message.
                var oktaUser = oktaUsersByLogin[request.Upn];

                int? tokenId = null;

                // Only InvalidOperationException is translated here, into "Token not found!".
                // Authorization and condition exceptions pass through unchanged, so their own
                // messages reach the failure entry.
                try
                {
                    Token token = null;

                    switch (oktaBulkTokenAssignmentRequest.TokenIdentifierType)
                    {
                        case TokenIdentifierType.SerialNumber:

                            token = await _asyncTokenRepository.SingleAsync(
                                new TokenFilterSpecification(oktaBulkTokenAssignmentRequest.OrgId,
                                    request.SerialNumber,
                                    request.TokenProductId));

                            break;

                        case TokenIdentifierType.AssetNumber:

                            token = await _asyncTokenRepository.SingleAsync(
                                new TokenByOrgIdAndAssetNumberWithProductSpecification(oktaBulkTokenAssignmentRequest.OrgId,
                                    request.AssetNumber));

                            // Only the asset number path checks the product type at this point. On
                            // the serial path, the product was already chosen from the request's
                            // codes.
                            if (token.TokenProduct.TokenProductType != TokenProductType.OathOtpToken)
                            {
                                throw new ArgumentException("Token found is not an OATH token");
                            }

                            break;

                        default:

                            throw new ArgumentException("Unknown token identifier type");
                    }

                    #region Checks

                    var canUserOperate = await PermissionsHelper.CanUserOperateResource(
                        oktaBulkTokenAssignmentRequest.PermissionsClaimValue,
                        token, "ASN");

                    if (!canUserOperate)
                    {
                        throw new
                            AuthorizationException("You are not authorized to allocate Tokens from this Token Store");
                    }

                    // A token fails only when its condition id matches a condition marked as not
                    // assignable. A token whose condition id matches no stored condition passes.
                    if (tokenConditions.Count > 0 && tokenConditions.Any(x => x.TokenConditionId == token.TokenConditionId && !x.CanBeAssigned))
                    {
                        var tokenCondition = tokenConditions.Where(x => x.TokenConditionId == token.TokenConditionId).First();

                        throw new ApplicationException($"This token cannot be assigned as its current condition is set to {tokenCondition.Name}");
                    }

                    #endregion

                    // tokenId is set only after every check has passed. Every other path out of
                    // the inner try throws, so tokenId.Value below always has a value.
                    tokenId = token.TokenId;
                }
                catch (InvalidOperationException)
                {
                    throw new ApplicationException("Token not found!");
                }

                // The token is fetched again as an OathOtpToken with its product. The later SafeID
                // steps cast that product to OathOtpTokenProduct.
                var oathToken = await _oathTokenRepository.GetOathOtpTokenWithTokenProduct(tokenId.Value);

                assignmentRequests.Add(
                    new Tuple<string, OathOtpToken>(oktaUser.Id, oathToken)
                );
            }
            catch (Exception ex)
            {
                // Any failure for one request is recorded against that request alone, and the loop
                // moves on to the next.
                var bulkTokenActionResult = new BulkTokenActionResult
                {
                    Upn = request.Upn,
                    ManufacturerCode = request.ManufacturerCode,
                    ModelCode = request.ModelCode,
                    ProductCode = request.ProductCode,
                    SerialNumber = request.SerialNumber,
                    Error = ex.Message,
                    RequestId = request.RequestId,
                    AssetNumber = request.AssetNumber
                };

                result.FailedBulkTokenActionResults.Add(bulkTokenActionResult);
                _logger.LogDebug($"Error: {ex.Message}");
            }
        }

        // The list is recomputed after the token checks. The result processing maps each Okta
        // result back to its request through this list.
        requestsStillRequiringAction = oktaBulkTokenAssignmentRequest.BulkTokenRequests.Where(x => !result.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId)).ToList();

        //Assign Tokens via Okta API
        var assignmentResults = new List<OktaTokenAssignmentResult>();

        // Requests are sent in batches of 30. For example, 65 pairs give Math.Ceiling(65 / 30.0) =
        // 3 runs of 30, 30 and 5 calls.
        var numberOfRequestsPerRun = 30;

        var numberOfRuns = (int)Math.Ceiling((double)assignmentRequests.Count / numberOfRequestsPerRun);

        for (var i = 0; i < numberOfRuns; i++)
        {
            var assignmentTasks = new List<Task<OktaTokenAssignmentResult>>();

            foreach (var request in assignmentRequests.Skip(i * numberOfRequestsPerRun).Take(numberOfRequestsPerRun))
            {
                assignmentTasks.Add(_oktaService.AssignToken(
                    oktaIdentitySource, request.Item1,
                    request.Item2));
            }

            // Each batch is awaited in full before the next one starts, so at most 30 AssignToken
            // calls run at once. If any call throws, Task.WhenAll rethrows, and this method does
            // not catch it.
            foreach (var assignmentResult in await Task.WhenAll(assignmentTasks))
            {
                assignmentResults.Add(assignmentResult);
            }
        }

        //Process results
        foreach (var assignmentResult in assignmentResults)
        {
            // The Okta user id links each result back to its user, its request and its token.
            // These three Single lookups run outside the try below, so any exception they throw is
            // not recorded as a per-request failure.
            var oktaUser = oktaUsersByLogin.Single(x => x.Value.Id == assignmentResult.OktaUserId).Value;

            // The UPN and the login are compared in lower case. This matches the case-insensitive
            // dictionary, even though the stored login can differ in case from the UPN that was
            // requested.
            var request = requestsStillRequiringAction.Single(x => x.Upn.ToLower() == oktaUser.Profile.Login.ToLower());

            var oathToken = assignmentRequests.Single(x => x.Item1 == assignmentResult.OktaUserId).Item2;

            try
            {
                if (assignmentResult.Error == false)
                {
                    try
                    {
                        // A database failure here is only logged. The request still counts as
                        // successful, and it is still queued for SafeID delivery.
                        await _asyncTokenAssignmentRepository.AddAsync(new TokenAssignment
                        {
                            ExternalTokenId = assignmentResult.OktaTokenId,
                            IdentitySourceId = identitySource.IdentitySourceId,
                            IdentitySourceUserUuid = oktaUser.Id,
                            TokenId = oathToken.TokenId,
                            Activated = true,
                            OrgId = identitySource.OrgId,
                            TokenProductType = TokenProductType.OathOtpToken,
                            AlternativeAssignmentProcess = false
                        });
                    }
                    catch (Exception ex)
                    {
                        this._logger.LogError(ex, "An error occured whilst adding Token Assignment to db");
                    }

                    // Only requests that Okta assigned without error are queued for SafeID
                    // delivery. The null argument is passed as it stands.
                    if (oktaBulkTokenAssignmentRequest.SafeIdTokenInstallType != SafeIdTokenInstallType.None)
                        OktaTokenSafeIdBulkRequests.Add(new OktaTokenSafeIdBulkRequest(
                            oktaBulkTokenAssignmentRequest.ServiceType, oktaBulkTokenAssignmentRequest.NameOfUserMakingRequest, oktaBulkTokenAssignmentRequest.UserIdMakingRequest, null)
                        {
                            OathOtpToken = oathToken,
                            OktaUser = oktaUser,
                            RequestId = request.RequestId
                        });

                    continue;
                }

                // An Okta error is turned into an exception so that the shared catch records it.
                // The stored message reads "Error occured during token assignment. Okta Error. "
                // followed by Okta's text.
                throw new ApplicationException($"Okta Error. {assignmentResult.ErrorMessage}");
            }
            catch (Exception ex)
            {
                var bulkTokenActionResult = new BulkTokenActionResult
                {
                    Upn = request.Upn,
                    ManufacturerCode = request.ManufacturerCode,
                    ModelCode = request.ModelCode,
                    ProductCode = request.ProductCode,
                    SerialNumber = request.SerialNumber,
                    Error = $"Error occured during token assignment. {ex.Message}",
                    RequestId = request.RequestId,
                    AssetNumber = request.AssetNumber
                };

                result.FailedBulkTokenActionResults.Add(bulkTokenActionResult);
                _logger.LogDebug($"Error: {ex.Message}");

                continue;
            }
        }

        // The delivery phase runs only when at least one assignment succeeded and delivery was
        // requested.
        if (oktaBulkTokenAssignmentRequest.SafeIdTokenInstallType != SafeIdTokenInstallType.None && OktaTokenSafeIdBulkRequests.Count > 0)
        {
            OtpTokenPolicyByOrgIdSpecification otpTokenPolicyByOrgIdSpecification =
                new OtpTokenPolicyByOrgIdSpecification(organisation.OrgId);
            var otpTokenPolicy =
                await _asyncOtpTokenPolicyRepository.FirstAsync(otpTokenPolicyByOrgIdSpecification);

            // Passwords are keyed by RequestId. When QR encryption is on, the QR email and the
            // SafeID app install for the same request share one password. Add throws if two queued
            // requests share a RequestId.
            var passwordByRequestId = new Dictionary<string, string?>();

            //If QR Code password required by org, generate passwords
            foreach (var OktaTokenSafeIdBulkRequest in OktaTokenSafeIdBulkRequests)
            {
                string? password = null;

                // When the policy does not require encryption, no entries are added. Both delivery
                // paths then pass null instead of indexing the dictionary.
                if (otpTokenPolicy.QREncrypted)
                {
                    password = _safeIdService.GenerateRandomPassword(otpTokenPolicy.QRPassLength, otpTokenPolicy.QRPassComplexity);

                    passwordByRequestId.Add(OktaTokenSafeIdBulkRequest.RequestId, password);
                }
            }

            //Send Qr Code
            if (oktaBulkTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCode || oktaBulkTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCodeAndSafeIdApp)
            {
                // Delivery problems become warnings and not failures, because the token is already
                // assigned in Okta and saved locally.
                foreach (var oktaTokenSafeIdBulkRequest in OktaTokenSafeIdBulkRequests)
                {
                    try
                    {
                        // A separate "CQR" permission is needed to email QR codes, on top of the
                        // "ASN" permission that the assignment needed.
                        var canUserOperate = await PermissionsHelper.CanUserOperateResource(
                            oktaBulkTokenAssignmentRequest.PermissionsClaimValue,
                            oktaTokenSafeIdBulkRequest.OktaUser, "CQR");

                        if (!canUserOperate)
                        {
                            throw new
                                AuthorizationException("You are not authorized to create QR Codes for this user");
                        }

                        await _safeIdService.SendQrCode(oktaTokenSafeIdBulkRequest.OathOtpToken, (OathOtpTokenProduct)oktaTokenSafeIdBulkRequest.OathOtpToken.TokenProduct, organisation, GetEmailAddressFromOktaUser(oktaTokenSafeIdBulkRequest.OktaUser), otpTokenPolicy, oktaTokenSafeIdBulkRequest.OktaUser.Profile.Login, oktaTokenSafeIdBulkRequest.OktaUser.Id, otpTokenPolicy.QREncrypted == true ? passwordByRequestId[oktaTokenSafeIdBulkRequest.RequestId] : null);
                    }
                    catch (Exception ex)
                    {
                        var request = oktaBulkTokenAssignmentRequest.BulkTokenRequests.Where(x => x.RequestId == oktaTokenSafeIdBulkRequest.RequestId).Single();

                        var bulkTokenActionWarning = new BulkTokenActionResult
                        {
                            Upn = request.Upn,
                            ManufacturerCode = request.ManufacturerCode,
                            ModelCode = request.ModelCode,
                            ProductCode = request.ProductCode,
                            SerialNumber = request.SerialNumber,
                            Warning = $"Unable to email QR Code {ex.Message}",
                            RequestId = request.RequestId,
                            AssetNumber = request.AssetNumber
                        };

                        result.BulkTokenActionResultWarnings.Add(bulkTokenActionWarning);
                        _logger.LogDebug($"Warning: {ex.Message}");
                    }
                }
            }

            //Send SafeID App
            if (oktaBulkTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.SafeIdApp || oktaBulkTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCodeAndSafeIdApp)
            {
                // One bulk install request is built for the whole batch, using the token product
                // of the first queued item for every user in it.
                SafeIdServiceBulkInstallActionRequest safeIdServiceBulkInstallActionRequest = new SafeIdServiceBulkInstallActionRequest(organisation, (OathOtpTokenProduct)OktaTokenSafeIdBulkRequests.First().OathOtpToken.TokenProduct, otpTokenPolicy);

                //Install SafeID App Token for Users
                foreach (var oktaTokenSafeIdBulkRequest in OktaTokenSafeIdBulkRequests)
                {
                    // Users without the "IAT" permission are left out of the bulk call and get a
                    // warning instead. The other users are still installed.
                    var canUserOperate = await PermissionsHelper.CanUserOperateResource(
                        oktaBulkTokenAssignmentRequest.PermissionsClaimValue,
                        oktaTokenSafeIdBulkRequest.OktaUser, "IAT");

                    //If user cant operate then just skip installation. User should be warned though
                    if (canUserOperate)
                    {
                        safeIdServiceBulkInstallActionRequest.InstallRequests.Add(new SafeIdServiceBulkInstallRequest()
                        {
                            RequestId = oktaTokenSafeIdBulkRequest.RequestId,
                            EmailAddress = GetEmailAddressFromOktaUser(oktaTokenSafeIdBulkRequest.OktaUser),
                            OathOtpToken = oktaTokenSafeIdBulkRequest.OathOtpToken,
                            UserUuid = oktaTokenSafeIdBulkRequest.OktaUser.Id,
                            AccountName = oktaTokenSafeIdBulkRequest.OktaUser.Profile.Login,
                            Password = otpTokenPolicy.QREncrypted == true ? passwordByRequestId[oktaTokenSafeIdBulkRequest.RequestId] : null,
                            SasIdentity = oktaTokenSafeIdBulkRequest.OktaUser.Profile.Email
                        });
                    }
                    else
                    {
                        var request = oktaBulkTokenAssignmentRequest.BulkTokenRequests.Where(x => x.RequestId == oktaTokenSafeIdBulkRequest.RequestId).Single();

                        var bulkTokenActionWarning = new BulkTokenActionResult
                        {
                            Upn = request.Upn,
                            ManufacturerCode = request.ManufacturerCode,
                            ModelCode = request.ModelCode,
                            ProductCode = request.ProductCode,
                            SerialNumber = request.SerialNumber,
                            Warning = $"Unable to install SafeID App Token as you are not authorized to do so for users in this User Directory",
                            RequestId = request.RequestId,
                            AssetNumber = request.AssetNumber
                        };

                        result.BulkTokenActionResultWarnings.Add(bulkTokenActionWarning);
                    }
                }

                try
                {
                    // The bulk install is a single call. Only results that carry an error message
                    // become warnings, and each is matched back to its request by RequestId.
                    var sasBulkTokenAppInstallResults = await _safeIdService.BulkSafeIdAppTokenInstall(safeIdServiceBulkInstallActionRequest);

                    foreach (var bulkSafeIdAppTokenInstallResult in sasBulkTokenAppInstallResults.Where(x => x.ErrorMessage != null))
                    {
                        var request = oktaBulkTokenAssignmentRequest.BulkTokenRequests.Where(x => x.RequestId == bulkSafeIdAppTokenInstallResult.RequestId).Single();

                        var bulkTokenActionWarning = new BulkTokenActionResult
                        {
                            Upn = request.Upn,
                            ManufacturerCode = request.ManufacturerCode,
                            ModelCode = request.ModelCode,
                            ProductCode = request.ProductCode,
                            SerialNumber = request.SerialNumber,
                            Warning = $"Unable to install SafeID App Token. {bulkSafeIdAppTokenInstallResult.ErrorMessage}",
                            RequestId = request.RequestId,
                            AssetNumber = request.AssetNumber
                        };

                        result.BulkTokenActionResultWarnings.Add(bulkTokenActionWarning);
                    }
                }
                catch (Exception ex)
                {
                    // If the call itself throws, every queued request gets a warning. A request
                    // already warned for missing permission therefore ends up with a second
                    // warning.
                    foreach (var oktaTokenSafeIdBulkRequest in OktaTokenSafeIdBulkRequests)
                    {
                        var request = oktaBulkTokenAssignmentRequest.BulkTokenRequests.Where(x => x.RequestId == oktaTokenSafeIdBulkRequest.RequestId).Single();

                        var bulkTokenActionWarning = new BulkTokenActionResult
                        {
                            Upn = request.Upn,
                            ManufacturerCode = request.ManufacturerCode,
                            ModelCode = request.ModelCode,
                            ProductCode = request.ProductCode,
                            SerialNumber = request.SerialNumber,
                            Warning = $"Unable to install SafeID App Token due to error on SafeID app service",
                            RequestId = request.RequestId,
                            AssetNumber = request.AssetNumber
                        };
                        result.BulkTokenActionResultWarnings.Add(bulkTokenActionWarning);
                    }

                    _logger.LogError("Error while calling SAS: " + ex.Message);
                }
            }
        }

        //All request related tasks have finished

        foreach(var warning in result.BulkTokenActionResultWarnings)
        {
            // Warnings are logged with UnknownErrorType, because they describe delivery problems
            // after a successful assignment.
            await _activityLogService.Log(identitySource.OrgId, oktaBulkTokenAssignmentRequest.NameOfUserMakingRequest, warning.Upn, identitySource.IdentitySourceId, oktaBulkTokenAssignmentRequest.ServiceType, $"The warning, {warning.Warning}, occured when Token {warning.SerialNumber} was assigned to user {warning.Upn}.", ErrorType.UnknownErrorType, ActivityType.BulkAssignment);
        }

        // Each failure is logged with the token's serial number, which may be empty for requests
        // identified by asset number.
        foreach (var failure in result.FailedBulkTokenActionResults)
        {
            await _activityLogService.Log(identitySource.OrgId, oktaBulkTokenAssignmentRequest.NameOfUserMakingRequest, failure.Upn, identitySource.IdentitySourceId, oktaBulkTokenAssignmentRequest.ServiceType, $"Token {failure.SerialNumber} was not assigned to user {failure.Upn}.{failure.Error}", ErrorType.UnknownErrorType, ActivityType.BulkAssignment);
        }

        // Only requests with neither a failure nor a warning get a success entry in the activity
        // log.
        foreach (var successResult in oktaBulkTokenAssignmentRequest.BulkTokenRequests.Where(x => !result.FailedBulkTokenActionResults.Any(f => f.RequestId == x.RequestId) && !result.BulkTokenActionResultWarnings.Any(w => w.RequestId == x.RequestId)))
        {
            await _activityLogService.Log(identitySource.OrgId, oktaBulkTokenAssignmentRequest.NameOfUserMakingRequest, successResult.Upn, identitySource.IdentitySourceId, oktaBulkTokenAssignmentRequest.ServiceType, "Token " + successResult.SerialNumber + " was assigned to user " + successResult.Upn, ErrorType.Success, ActivityType.BulkAssignment);
        }

        result.NumberOfRequestWarnings = result.BulkTokenActionResultWarnings.Count;
        result.NumberOfFailedRequests = result.FailedBulkTokenActionResults.Count;
        // Warned requests still count as successful here. For example, 10 processed requests with
        // 3 failures and 2 warnings give 7 successes, but only 5 of them are logged as successes
        // above. The subtraction assumes each request has at most one failure entry.
        result.NumberOfSuccessfulRequests = result.NumberOfRequestsProcessed - result.NumberOfFailedRequests;

        // This final event is the only place the full report is delivered.
        OnTaskProgress(this, new ProgressEventArgs { Finished = true, Message = "Bulk Assignment complete", TaskReport = result });
    }
}
