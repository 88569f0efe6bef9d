/*
 * Assigns OATH OTP tokens in bulk to users of a Sales Force identity source, reporting start and
 * end through OnTaskProgress and writing each outcome to the activity log. After a license check,
 * the rows pass through a chain of checks: token product matching (serial mode), duplicate UPN and
 * duplicate token checks, user lookup and permission checks, then token lookup and condition
 * checks. Every check adds failures to one shared BulkTokensActionResult, and the filtering steps
 * work on rows whose RequestId has no failure yet. The remaining rows go to
 * _salesForceService.BulkTokenAssignment as one batch, and successes are saved as TokenAssignment
 * rows. Depending on SafeIdTokenInstallType, QR codes are then emailed or app installs are
 * requested, and problems there are recorded as warnings, not failures.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Enums;
using ApplicationCore.EventArguments;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;
using Microsoft.Extensions.Logging;

namespace ApplicationCore.Services;

public partial class UserTokenAssignmentService : IUserTokenAssignmentService
{

    /// <summary>
    /// Returns no value; the outcome reaches callers only through the final OnTaskProgress event's
    /// TaskReport. TokenIdentifierType must be SerialNumber or AssetNumber. Any other value throws
    /// ArgumentException at the switch further down, after the start event and log entry have been
    /// written, so no Finished event is raised in that case.
    /// </summary>
    public async Task BulkSalesForceTokenAssignment( SalesForceBulkTokenAssignmentRequest salesForceBulkTokenAssignmentRequest)
    {
        OnTaskProgress(this, new ProgressEventArgs { Finished = false, Message = "Bulk Assignment started" });
        await _activityLogService.Log(salesForceBulkTokenAssignmentRequest.OrgId, salesForceBulkTokenAssignmentRequest.NameOfUserMakingRequest, "", salesForceBulkTokenAssignmentRequest.IdentitySourceId, salesForceBulkTokenAssignmentRequest.ServiceType, "Bulk Assignment Started", ErrorType.Success, ActivityType.BulkAssignment);

        // The license type depends on ServiceType: AdminConsole checks SafeIdAdminConsole and
        // every other service type checks SafeIdServices. The row count is not passed to the
        // check.
        if (!await _licenseService.DoesOrganisationHaveEnoughLicenses(salesForceBulkTokenAssignmentRequest.OrgId, salesForceBulkTokenAssignmentRequest.ServiceType == ServiceType.AdminConsole ? LicenseType.SafeIdAdminConsole : LicenseType.SafeIdServices))
        {
            await _activityLogService.Log(salesForceBulkTokenAssignmentRequest.OrgId, salesForceBulkTokenAssignmentRequest.NameOfUserMakingRequest, "", salesForceBulkTokenAssignmentRequest.IdentitySourceId, salesForceBulkTokenAssignmentRequest.ServiceType, "Organisation does not have enough license to perform this action", ErrorType.InsufficientLicensesError, ActivityType.BulkAssignment);

            // Ends the run before any row is examined, so the report is an empty
            // BulkTokensActionResult with its default counts.
            OnTaskProgress(this, new ProgressEventArgs { Finished = true, Message = "Your organisation does not have enough licenses to perform this action", TaskReport = new BulkTokensActionResult() });
            return;
        }

        // Filled only for rows whose Sales Force assignment succeeded, and only when an install
        // type other than None was requested. The SafeID region at the end reads it.
        var safeIdTokenSafeIdBulkRequests = new List<SalesForceTokenSafeIdBulkRequest>();

        // Loaded here, but used only in the SafeID region for the policy lookup, the QR emails and
        // the install batch.
        var org = await _asyncOrganisationRepository.GetByIdAsync(salesForceBulkTokenAssignmentRequest.OrgId);

        // All products are loaded once and matched in memory, so each row does not need its own
        // query.
        var tokenProducts = await _asyncTokenProductRepository.ListAllAsync();

        // NumberOfRequestsProcessed is fixed at the full row count. The success count at the end
        // is derived from it by subtracting the failures.
        var result = new BulkTokensActionResult()
        {
            TokenIdentifierType = salesForceBulkTokenAssignmentRequest.TokenIdentifierType,
            NumberOfRequestsProcessed = salesForceBulkTokenAssignmentRequest.BulkTokenRequests.Count
        };

        if (salesForceBulkTokenAssignmentRequest.TokenIdentifierType == Enums.TokenIdentifierType.SerialNumber)
        {
            foreach (var request in salesForceBulkTokenAssignmentRequest.BulkTokenRequests)
            {
                // Request codes are trimmed and lower-cased, while product codes are only
                // lower-cased. For example, request code " ABC " matches product "abc" but not
                // "abc ". If more than one product matches the triple, SingleOrDefault throws and
                // the exception leaves the method.
                var tokenProduct = tokenProducts.Where(x => x.ManufacturerCode.ToLower() == request.ManufacturerCode.Trim().ToLower() && x.ProductCode.ToLower() == request.ProductCode.Trim().ToLower() && x.ModelCode.ToLower() == request.ModelCode.Trim().ToLower()).SingleOrDefault();

                if (tokenProduct == null)
                {
                    var failedBulkTokenActionResult = new BulkTokenActionResult()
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
                    result.FailedBulkTokenActionResults.Add(failedBulkTokenActionResult);
                    // A row with no matching product keeps whatever TokenProductId it arrived
                    // with, and it skips the assignment below.
                    continue;
                }
                // The id is written onto the request object itself. The duplicate grouping and the
                // serial-number token lookup both read it from there later.
                request.TokenProductId = tokenProduct.TokenProductId;
            }
        }

        // check for duplicates
        var upnsThatAreDuplicated = salesForceBulkTokenAssignmentRequest.BulkTokenRequests.GroupBy(x => x.Upn)
            .Where(g => g.Count() > 1)
            .Select(x => x.Key).ToList();

        // Every row that shares a UPN with another row fails, including the first one. Rows that
        // already failed still count toward a group, so with R1 (UPN u, unknown product) and R2
        // (UPN u), R2 fails as "Duplicate UPN". Rows that have already failed are skipped here, so
        // these checks add at most one failure per RequestId. UPNs are compared as exact,
        // case-sensitive strings.
        foreach (var x in salesForceBulkTokenAssignmentRequest.BulkTokenRequests.Where(x => upnsThatAreDuplicated.Contains(x.Upn) && result.FailedBulkTokenActionResults.Any(n => n.RequestId == x.RequestId) == false))
        {
            var failedBulkTokenActionResult = new BulkTokenActionResult()
            {
                Upn = x.Upn,
                ManufacturerCode = x.ManufacturerCode,
                ModelCode = x.ModelCode,
                ProductCode = x.ProductCode,
                SerialNumber = x.SerialNumber,
                Error = "Duplicate UPN",
                RequestId = x.RequestId,
                AssetNumber = x.AssetNumber
            };
            result.FailedBulkTokenActionResults.Add(failedBulkTokenActionResult);
        }

        // The duplicate rule depends on how tokens are identified. An unknown identifier type
        // throws at this point, before any lookup is made.
        switch (salesForceBulkTokenAssignmentRequest.TokenIdentifierType)
        {
            case Enums.TokenIdentifierType.SerialNumber:

                // The key combines the serial number with the resolved TokenProductId. The same
                // serial under two different products is therefore allowed, while the same serial
                // twice under one product fails.
                var duplicateProductSerials = salesForceBulkTokenAssignmentRequest.BulkTokenRequests.GroupBy(x => new { x.SerialNumber, x.TokenProductId })
                    .Where(g => g.Count() > 1)
                    .Select(n => n.Key).ToList();

                foreach (var x in salesForceBulkTokenAssignmentRequest.BulkTokenRequests.Where(x => duplicateProductSerials.Any(dps => dps.SerialNumber == x.SerialNumber && dps.TokenProductId == x.TokenProductId) && result.FailedBulkTokenActionResults.Any(n => n.RequestId == x.RequestId) == false))
                {
                    var failedBulkTokenActionResult = new BulkTokenActionResult()
                    {
                        Upn = x.Upn,
                        ManufacturerCode = x.ManufacturerCode,
                        ModelCode = x.ModelCode,
                        ProductCode = x.ProductCode,
                        SerialNumber = x.SerialNumber,
                        Error = "Duplicate Token Product/Serial",
                        RequestId = x.RequestId,
                        AssetNumber = x.AssetNumber
                    };
                    result.FailedBulkTokenActionResults.Add(failedBulkTokenActionResult);
                }
                break;

            case Enums.TokenIdentifierType.AssetNumber:

                // Asset mode ignores the product codes completely, so two rows with the same
                // AssetNumber fail whatever products they name.
                var duplicateAssetNumbers = salesForceBulkTokenAssignmentRequest.BulkTokenRequests.GroupBy(x => new { x.AssetNumber })
                    .Where(g => g.Count() > 1)
                    .Select(n => n.Key).ToList();

                foreach (var x in salesForceBulkTokenAssignmentRequest.BulkTokenRequests.Where(x => duplicateAssetNumbers.Any(dps => x.AssetNumber == dps.AssetNumber) && result.FailedBulkTokenActionResults.Any(n => n.RequestId == x.RequestId) == false))
                {
                    var failedBulkTokenActionResult = new BulkTokenActionResult()
                    {
                        Upn = x.Upn,
                        ManufacturerCode = x.ManufacturerCode,
                        ModelCode = x.ModelCode,
                        ProductCode = x.ProductCode,
                        SerialNumber = x.SerialNumber,
                        Error = "Duplicate asset number",
                        AssetNumber = x.AssetNumber,
                        RequestId = x.RequestId
                    };
                    result.FailedBulkTokenActionResults.Add(failedBulkTokenActionResult);
                }

                break;

            default:
                throw new ArgumentException("Unknown token identifier type");
        }

        //get the sfu from sales force

        IdentitySourceWithTokenProfilesSpecification spec = new IdentitySourceWithTokenProfilesSpecification(salesForceBulkTokenAssignmentRequest.IdentitySourceId);

        // The identity source is cast to SalesForceIdentitySource for both Sales Force calls. A
        // source of any other kind makes those casts throw InvalidCastException.
        var identitySource = await _asyncIdentitySourceRepository.SingleAsync(spec);

        // Keyed by lookup username. The map holds only users who were found and passed the "ASN"
        // permission check, and the token loop below reads from it.
        Dictionary<string, ApplicationCore.Entities.SalesForceUser> salesForceUsersByUsername = new Dictionary<string, ApplicationCore.Entities.SalesForceUser>();

        // This filter is repeated after each stage to rebuild the working set from the failure
        // list. Because it scans that list for every row, its cost grows with rows × failures.
        var requestsStillRequiringAction =  salesForceBulkTokenAssignmentRequest.BulkTokenRequests.Where(x => result.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId) == false).ToList();

        // One batched lookup covers all remaining UPNs. Each result is matched back to its row by
        // comparing its Username with the row's Upn.
        var lookupResult = await _salesForceService.BulkSalesForceUserLookup((Entities.SalesForceIdentitySource)identitySource, requestsStillRequiringAction.Select(x => x.Upn).ToList());
        foreach (var userLookupResult in lookupResult)
        {

            // A result counts as failed when it carries error text or when it has no user. When
            // there is no error text, a fixed "not found" message is used.
            if (!String.IsNullOrWhiteSpace(userLookupResult.Error) || userLookupResult.SalesForceUser == null)
            {
                string errorMessage = String.IsNullOrWhiteSpace(userLookupResult.Error) ? "User not found in Sales Force" : userLookupResult.Error;
                var request = requestsStillRequiringAction.Single(x => x.Upn == userLookupResult.Username);
                var failedBulkTokenActionResult = new BulkTokenActionResult()
                {
                    Upn = request.Upn,
                    ManufacturerCode = request.ManufacturerCode,
                    ModelCode = request.ModelCode,
                    ProductCode = request.ProductCode,
                    SerialNumber = request.SerialNumber,
                    Error = errorMessage,
                    RequestId = request.RequestId,
                    AssetNumber = request.AssetNumber
                };
                result.FailedBulkTokenActionResults.Add(failedBulkTokenActionResult);
                continue;
            }

            // Checks the caller's claim against the looked-up user with the "ASN" string. A
            // refusal fails the row before any token is touched.
            if (await PermissionsHelper.CanUserOperateResource(salesForceBulkTokenAssignmentRequest.PermissionsClaimValue, userLookupResult.SalesForceUser, "ASN") == false)
            {
                var request = requestsStillRequiringAction.Single(x => x.Upn == userLookupResult.Username);
                var failedBulkTokenActionResult = new BulkTokenActionResult()
                {
                    Upn = request.Upn,
                    ManufacturerCode = request.ManufacturerCode,
                    ModelCode = request.ModelCode,
                    ProductCode = request.ProductCode,
                    SerialNumber = request.SerialNumber,
                    Error = "You are not authorized to assign Tokens to to this User",
                    RequestId = request.RequestId,
                    AssetNumber = request.AssetNumber
                };
                result.FailedBulkTokenActionResults.Add(failedBulkTokenActionResult);
                continue;
            }

            // Dictionary.Add throws if the same username appears twice in the lookup results.
            salesForceUsersByUsername.Add(userLookupResult.Username, userLookupResult.SalesForceUser);
        }

        // filter again for ones that didnt error on lookup

        requestsStillRequiringAction =  salesForceBulkTokenAssignmentRequest.BulkTokenRequests.Where(x => result.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId) == false).ToList();


        // Item1 is the user, Item2 the OATH token and Item3 the original row. The batch building
        // and result matching below rely on these positions.
        List<Tuple<ApplicationCore.Entities.SalesForceUser, ApplicationCore.Entities.OathOtpToken, ApplicationCore.Requests.BulkTokenRequest>> assignmentRequests = new List<Tuple<ApplicationCore.Entities.SalesForceUser, ApplicationCore.Entities.OathOtpToken, ApplicationCore.Requests.BulkTokenRequest>>();

        // Loaded once and checked in memory for every row.
        var tokenConditions = await _asyncTokenConditionRepository.ListAllAsync();


        // Each row has its own try block, so one bad row does not stop the rest. The message of
        // any exception becomes that row's Error.
        foreach (var request in requestsStillRequiringAction)
        {
            try
            {
                // A UPN that the lookup returned no entry for is missing from the map. The indexer
                // then throws KeyNotFoundException, and the outer catch turns that into a failure
                // with the exception's message.
                var salesForceUser = salesForceUsersByUsername[request.Upn];

                int? tokenId;

                // Any InvalidOperationException raised inside this block is reported as "Token not
                // found!" rather than with its own message.
                try
                {
                    ApplicationCore.Entities.Token? token = null;

                    //get the token specifcation
                   
                        switch (salesForceBulkTokenAssignmentRequest.TokenIdentifierType)
                        {
                            case Enums.TokenIdentifierType.SerialNumber:
                                // The serial lookup is scoped to the organisation, the serial
                                // number and the product id resolved earlier.
                                token = await _asyncTokenRepository.SingleAsync(new TokenFilterSpecification(salesForceBulkTokenAssignmentRequest.OrgId, request.SerialNumber, request.TokenProductId));
                                break;

                            case Enums.TokenIdentifierType.AssetNumber:
                                token = await _asyncTokenRepository.SingleAsync(new TokenByOrgIdAndAssetNumberWithProductSpecification(salesForceBulkTokenAssignmentRequest.OrgId, request.AssetNumber));

                                // Asset mode applies no product filter, so the token's product
                                // type is checked here. A token that is not OATH fails with an
                                // ArgumentException message.
                                if (token.TokenProduct.TokenProductType != Enums.TokenProductType.OathOtpToken)
                                {
                                    throw new ArgumentException("Token found is not an OATH token");
                                }

                                break;

                            default:
                                throw new ArgumentException("Unknown token identifier type");
                        }

                        // This is a second "ASN" check, made against the token rather than the
                        // user. The caller needs permission on both.
                        if (await PermissionsHelper.CanUserOperateResource(salesForceBulkTokenAssignmentRequest.PermissionsClaimValue, token, "ASN") == false)
                    {
                        throw new AuthorizationException("You are not authorized to allocate Tokens from this Token Store");
                    }

                    // Only a condition marked CanBeAssigned = false blocks the row. A token whose
                    // TokenConditionId matches no loaded condition passes.
                    if (tokenConditions.Count > 0 && tokenConditions.Any(x => x.TokenConditionId == token.TokenConditionId && x.CanBeAssigned == false))
                    {
                        var erroredTokenCondition = tokenConditions.Where(x => x.TokenConditionId == token.TokenConditionId).First();

                        throw new System.ApplicationException("This token cannot be assigned as its current condition is set to " + erroredTokenCondition.Name);
                    }

                    // Only the id is kept, because the token is fetched again below in its OATH
                    // form.
                    tokenId = token.TokenId;
                }
                catch (InvalidOperationException)
                {
                    throw new System.ApplicationException("Token not found!");
                }

                // The token is fetched again with its product loaded. That product is later cast
                // to OathOtpTokenProduct for the QR and install steps.
                var token1 = await _oathTokenRepository.GetOathOtpTokenWithTokenProduct(tokenId.Value);

                assignmentRequests.Add(new Tuple<Entities.SalesForceUser, Entities.OathOtpToken, BulkTokenRequest>(salesForceUser, token1, request));
            }

            catch (Exception ex)
            {
                result.FailedBulkTokenActionResults.Add(new BulkTokenActionResult()
                {
                    Upn = request.Upn,
                    ManufacturerCode = request.ManufacturerCode,
                    ModelCode = request.ModelCode,
                    ProductCode = request.ProductCode,
                    SerialNumber = request.SerialNumber,
                    Error = ex.Message,
                    RequestId = request.RequestId,
                    AssetNumber = request.AssetNumber
                });
                // Written at debug level only; the activity log entry for the failure is made at
                // the end.
                _logger.LogDebug($"Error: " + ex.Message);
            }

        }

        // Rows that failed in the token loop are dropped here, so each tuple's row should still be
        // in this list.
        requestsStillRequiringAction =  salesForceBulkTokenAssignmentRequest.BulkTokenRequests.Where(x => result.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId) == false).ToList();
        var tokenAssignmentRequest = new List<SalesForceBulkVersionTokenAssingmentRequest>();

        foreach (var assignmentRequest in assignmentRequests)
        {
            try
            {
                // Finds the row's RequestId by matching the user's Username against the remaining
                // rows' Upn. If that Single finds no match or several, the row fails and is left
                // out of the batch.
                tokenAssignmentRequest.Add(new SalesForceBulkVersionTokenAssingmentRequest(requestsStillRequiringAction.Single(x => x.Upn == assignmentRequest.Item1.Username).RequestId, assignmentRequest.Item1.Id , assignmentRequest.Item2));
            }
            catch (Exception ex)
            {
                result.FailedBulkTokenActionResults.Add(new BulkTokenActionResult()
                {
                    Upn = assignmentRequest.Item3.Upn,
                    ManufacturerCode = assignmentRequest.Item3.ManufacturerCode,
                    ModelCode = assignmentRequest.Item3.ModelCode,
                    ProductCode = assignmentRequest.Item3.ProductCode,
                    SerialNumber = assignmentRequest.Item3.SerialNumber,
                    Error = ex.Message,
                    RequestId = assignmentRequest.Item3.RequestId,
                    AssetNumber = assignmentRequest.Item3.AssetNumber
                });
            }
        }

        // Sends one batched call for all prepared rows. Each result is matched back to its tuple
        // by RequestId.
        var assignmentResults =  await _salesForceService.BulkTokenAssignment((Entities.SalesForceIdentitySource)identitySource, tokenAssignmentRequest);

        foreach (var assignmentResult in assignmentResults)
        {

            // This lookup sits outside the try, so a result whose RequestId matches no tuple, or
            // several, throws out of the method.
            var assignmentRequest = assignmentRequests.Single(x => x.Item3.RequestId == assignmentResult.RequestId);
            try
            {
                // An empty or whitespace ErrorMessage means Sales Force accepted the assignment.
                if (String.IsNullOrWhiteSpace(assignmentResult.ErrorMessage))
                {
                    // save the assignment to the DB
                    try
                    {

                        // Stores the external token id returned by Sales Force together with the
                        // user's Id, and marks the assignment Activated.
                        await _asyncTokenAssignmentRepository.AddAsync(new Entities.TokenAssignment()
                        {
                            ExternalTokenId = assignmentResult.SalesForceTokenId,
                            IdentitySourceId = identitySource.IdentitySourceId,
                            IdentitySourceUserUuid = assignmentRequest.Item1.Id,
                            TokenId = assignmentRequest.Item2.TokenId,
                            Activated = true,
                            OrgId = identitySource.OrgId,
                            TokenProductType = Enums.TokenProductType.OathOtpToken,
                            AlternativeAssignmentProcess = false
                        });
                    }
                    catch (Exception e)
                    {
                        // A failed save is only logged. The row still counts as successful and
                        // still goes on to the SafeID steps.
                        _logger.LogError(e, "An error occured whilst saving Token Assignment to the db");
                    }

                    // With install type None the row is finished after the save.
                    if (salesForceBulkTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.None)
                        continue;

                    safeIdTokenSafeIdBulkRequests.Add(new SalesForceTokenSafeIdBulkRequest(salesForceBulkTokenAssignmentRequest.ServiceType, salesForceBulkTokenAssignmentRequest.NameOfUserMakingRequest, salesForceBulkTokenAssignmentRequest.UserIdMakingRequest)
                    {
                        OathOtpToken = assignmentRequest.Item2,
                        SalesForceUser = assignmentRequest.Item1,
                        RequestId = assignmentRequest.Item3.RequestId
                    });

                }
                else
                {
                    // Thrown so that the catch below records it. A Sales Force error "X" becomes
                    // the Error "Error occured during token assignment. Sales Force Error. X".
                    throw new System.ApplicationException("Sales Force Error. " + assignmentResult.ErrorMessage);
                }
            }
            catch (Exception ex)
            {

                result.FailedBulkTokenActionResults.Add(new BulkTokenActionResult()
                {
                    Upn = assignmentRequest.Item3.Upn,
                    ManufacturerCode = assignmentRequest.Item3.ManufacturerCode,
                    ModelCode = assignmentRequest.Item3.ModelCode,
                    ProductCode = assignmentRequest.Item3.ProductCode,
                    SerialNumber = assignmentRequest.Item3.SerialNumber,
                    Error = $"Error occured during token assignment. " + ex.Message,
                    RequestId = assignmentRequest.Item3.RequestId,
                    AssetNumber = assignmentRequest.Item3.AssetNumber
                });
                _logger.LogDebug($"Error: " + ex.Message);
            }

        }

        #region SafeID

        // Runs only when an install type was requested and at least one assignment succeeded.
        if (salesForceBulkTokenAssignmentRequest.SafeIdTokenInstallType != SafeIdTokenInstallType.None && safeIdTokenSafeIdBulkRequests.Count > 0)
        {

            OtpTokenPolicyByOrgIdSpecification otpTokenPolicyByOrgIdSpecification = new OtpTokenPolicyByOrgIdSpecification(org.OrgId);

            // One policy per organisation governs the password, QR and install settings for every
            // row in the batch.
            var otpTokenPolicy = await _asyncOtpTokenPolicyRepository.FirstAsync(otpTokenPolicyByOrgIdSpecification);

            // Passwords are made up front so that a row in QrCodeAndSafeIdApp mode gets the same
            // password for both its QR code and its app install.
            Dictionary<string, string?> passwordByRequestId = new Dictionary<string, string?>();

            // create all of the passwords in advance
            foreach (var safeIdTokenSafeIdBulkRequest in safeIdTokenSafeIdBulkRequests)
            {
                string? password = null;

                // When QR codes are not encrypted, no entry is added, and both later steps pass
                // null instead of reading the map.
                if (otpTokenPolicy.QREncrypted)
                {
                    password = _safeIdService.GenerateRandomPassword(otpTokenPolicy.QRPassLength, otpTokenPolicy.QRPassComplexity);
                    // Keyed by RequestId; Add throws if two rows share a RequestId.
                    passwordByRequestId.Add(safeIdTokenSafeIdBulkRequest.RequestId, password);
                }
            }

            // Runs for QrCode and for QrCodeAndSafeIdApp.
            if (salesForceBulkTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCode || salesForceBulkTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCodeAndSafeIdApp)
            {
                foreach (var safeIdTokenSafeIdBulkRequest in safeIdTokenSafeIdBulkRequests)
                {

                    // Failures in this step become warnings, not failures. The token assignment
                    // already made stands, and the row still counts as successful.
                    try
                    {
                        // ensure the user is authorized
                        if (await PermissionsHelper.CanUserOperateResource(salesForceBulkTokenAssignmentRequest.PermissionsClaimValue, safeIdTokenSafeIdBulkRequest.SalesForceUser, "CQR") == false)
                        {
                            // QR creation needs its own permission ("CQR") on the user, separate
                            // from the assignment permission.
                            throw new AuthorizationException("You are not authorized to create QR Codes for this user");
                        }

                        // The token's product is cast to OathOtpTokenProduct. The password is read
                        // from the map only when the policy encrypts QR codes.
                        await _safeIdService.SendQrCode(safeIdTokenSafeIdBulkRequest.OathOtpToken, (Entities.OathOtpTokenProduct)safeIdTokenSafeIdBulkRequest.OathOtpToken.TokenProduct, org, GetEmailAddressFromSalesForceUser(safeIdTokenSafeIdBulkRequest.SalesForceUser), otpTokenPolicy, safeIdTokenSafeIdBulkRequest.SalesForceUser.Username, safeIdTokenSafeIdBulkRequest.SalesForceUser.Id, otpTokenPolicy.QREncrypted ? passwordByRequestId[safeIdTokenSafeIdBulkRequest.RequestId] : null);
                    }
                    catch (Exception ex)
                    {

                        var request = salesForceBulkTokenAssignmentRequest.BulkTokenRequests.Where(x => x.RequestId == safeIdTokenSafeIdBulkRequest.RequestId).Single();
                        result.BulkTokenActionResultWarnings.Add(new BulkTokenActionResult()
                        {
                            Upn = request.Upn,
                            ManufacturerCode = request.ManufacturerCode,
                            ModelCode = request.ModelCode,
                            ProductCode = request.ProductCode,
                            SerialNumber = request.SerialNumber,
                            Warning = "Unable to email QR Code " + ex.Message,
                            RequestId = request.RequestId,
                            AssetNumber = request.AssetNumber
                        });
                        _logger.LogDebug($"Warning: " + ex.Message);
                    }
                }
            }
            // Runs for SafeIdApp and for QrCodeAndSafeIdApp, so in the combined mode a row can
            // take both steps.
            if (salesForceBulkTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.SafeIdApp || salesForceBulkTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCodeAndSafeIdApp)
            {

                // we first need to check for authorization
                SafeIdServiceBulkInstallActionRequest safeIdServiceBulkInstallActionRequest = new SafeIdServiceBulkInstallActionRequest(org, (Entities.OathOtpTokenProduct)safeIdTokenSafeIdBulkRequests.First().OathOtpToken.TokenProduct, otpTokenPolicy);

                // The batch above takes its product from the first row's token and uses it for
                // every install request. Only rows that pass the "IAT" check are added to it.
                foreach (var safeIdTokenSafeIdBulkRequest in safeIdTokenSafeIdBulkRequests)
                {
                    if (await PermissionsHelper.CanUserOperateResource(salesForceBulkTokenAssignmentRequest.PermissionsClaimValue, safeIdTokenSafeIdBulkRequest.SalesForceUser, "IAT"))
                    {
                        safeIdServiceBulkInstallActionRequest.InstallRequests.Add(new SafeIdServiceBulkInstallRequest()
                        {
                            RequestId = safeIdTokenSafeIdBulkRequest.RequestId,
                            EmailAddress = GetEmailAddressFromSalesForceUser(safeIdTokenSafeIdBulkRequest.SalesForceUser),
                            OathOtpToken = safeIdTokenSafeIdBulkRequest.OathOtpToken,
                            UserUuid = safeIdTokenSafeIdBulkRequest.SalesForceUser.Id,
                            AccountName = safeIdTokenSafeIdBulkRequest.SalesForceUser.Username,
                            Password = otpTokenPolicy.QREncrypted ? passwordByRequestId[safeIdTokenSafeIdBulkRequest.RequestId] : null,
                            SasIdentity = safeIdTokenSafeIdBulkRequest.SalesForceUser.Email,
                        });
                        // Skips the warning below, which is meant for rows the caller may not
                        // install for.
                        continue;
                    }
                    var request = salesForceBulkTokenAssignmentRequest.BulkTokenRequests.Where(x => x.RequestId == safeIdTokenSafeIdBulkRequest.RequestId).Single();

                    result.BulkTokenActionResultWarnings.Add(new BulkTokenActionResult()
                    {
                        Upn = request.Upn,
                        ManufacturerCode = request.ManufacturerCode,
                        ModelCode = request.ModelCode,
                        ProductCode = request.ProductCode,
                        SerialNumber = request.SerialNumber,
                        Warning = "Unable to install SafeID App Token as you are not authorized to do so for users in this User Directory",
                        RequestId = request.RequestId,
                        AssetNumber = request.AssetNumber
                    });
                }



                // The batch call is made even when every row was refused and InstallRequests is
                // empty.
                try
                {
                    var safeIdResults = await _safeIdService.BulkSafeIdAppTokenInstall(safeIdServiceBulkInstallActionRequest);

                    // Only results that carry an ErrorMessage become warnings; the rest are
                    // treated as installed.
                    var finalSafeIdTokenResults = safeIdResults.Where(x => x.ErrorMessage != null);


                    foreach (var safeIdResult in finalSafeIdTokenResults)
                    {
                        var request = salesForceBulkTokenAssignmentRequest.BulkTokenRequests.Where(x => x.RequestId == safeIdResult.RequestId).Single();

                        result.BulkTokenActionResultWarnings.Add(new BulkTokenActionResult()
                        {
                            Upn = request.Upn,
                            ManufacturerCode = request.ManufacturerCode,
                            ModelCode = request.ModelCode,
                            ProductCode = request.ProductCode,
                            SerialNumber = request.SerialNumber,
                            Warning = "Unable to install SafeID App Token. " + safeIdResult.ErrorMessage,
                            RequestId = request.RequestId,
                            AssetNumber = request.AssetNumber
                        });
                    }
                }
                catch (Exception ex)
                {
                    // When the call itself fails, every row gets a warning, including rows already
                    // warned as unauthorized above. A row can therefore end up with two warnings.
                    foreach (var safeIdTokenSafeIdBulkRequest in safeIdTokenSafeIdBulkRequests)
                    {

                        var request = salesForceBulkTokenAssignmentRequest.BulkTokenRequests.Where(x => x.RequestId == safeIdTokenSafeIdBulkRequest.RequestId).Single();

                        result.BulkTokenActionResultWarnings.Add(new BulkTokenActionResult()
                        {
                            Upn = request.Upn,
                            ManufacturerCode = request.ManufacturerCode,
                            ModelCode = request.ModelCode,
                            ProductCode = request.ProductCode,
                            SerialNumber = request.SerialNumber,
                            Warning = "Unable to install SafeID App Token due to error on SafeID app service",
                            RequestId = request.RequestId,
                            AssetNumber = request.AssetNumber
                        });
                    }

                    // The exception object is not passed to the logger, so only its message is
                    // recorded.
                    _logger.LogError($"Error while calling SAS: " + ex.Message);
                }





            }

        }

        #endregion


        // Warnings are logged with ErrorType.UnknownErrorType, one entry per warning rather than
        // per row.
        foreach (var bulkTokenActionResult in result.BulkTokenActionResultWarnings)
        {
            await _activityLogService.Log(identitySource.OrgId, salesForceBulkTokenAssignmentRequest.NameOfUserMakingRequest, bulkTokenActionResult.Upn, identitySource.IdentitySourceId, salesForceBulkTokenAssignmentRequest.ServiceType, $"The warning, {bulkTokenActionResult.Warning}, occured when Token {bulkTokenActionResult.SerialNumber} was assigned to user {bulkTokenActionResult.Upn}.", ErrorType.UnknownErrorType, ActivityType.BulkAssignment);
        }

        foreach (var bulkTokenActionResult in result.FailedBulkTokenActionResults)
        {
            // No space is added before the error, so the text reads, for example, "Token S1 was
            // not assigned to user u.Duplicate UPN". In asset mode the serial shown is whatever
            // the row carried.
            await _activityLogService.Log(identitySource.OrgId, salesForceBulkTokenAssignmentRequest.NameOfUserMakingRequest, bulkTokenActionResult.Upn, identitySource.IdentitySourceId, salesForceBulkTokenAssignmentRequest.ServiceType, $"Token {bulkTokenActionResult.SerialNumber} was not assigned to user {bulkTokenActionResult.Upn}." + bulkTokenActionResult.Error, ErrorType.UnknownErrorType, ActivityType.BulkAssignment);

        }

        // A success entry is logged only for rows with neither a failure nor a warning. Rows with
        // warnings get only their warning entries.
        foreach (var request in salesForceBulkTokenAssignmentRequest.BulkTokenRequests.Where(x => result.FailedBulkTokenActionResults.Any(f => f.RequestId == x.RequestId) == false && result.BulkTokenActionResultWarnings.Any(w => w.RequestId == x.RequestId) == false))
        {
            await _activityLogService.Log(identitySource.OrgId, salesForceBulkTokenAssignmentRequest.NameOfUserMakingRequest, request.Upn, identitySource.IdentitySourceId, salesForceBulkTokenAssignmentRequest.ServiceType, "Token " + request.SerialNumber + " was assigned to user " + request.Upn, ErrorType.Success, ActivityType.BulkAssignment);
        }
        // Counts warning entries, not rows, so a row warned for both the QR code and the app
        // install counts twice.
        result.NumberOfRequestWarnings = result.BulkTokenActionResultWarnings.Count;
        result.NumberOfFailedRequests = result.FailedBulkTokenActionResults.Count;
        // Rows that have only warnings count as successful. For example, 10 rows with 3 failures
        // give NumberOfSuccessfulRequests 7, whatever the number of warnings.
        result.NumberOfSuccessfulRequests = result.NumberOfRequestsProcessed - result.NumberOfFailedRequests;

        // This event is the only place the finished report is delivered.
        OnTaskProgress(this, new ProgressEventArgs { Finished = true, Message = "Bulk Assignment complete", TaskReport = result });


    }


}
