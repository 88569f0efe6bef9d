/*
 * Runs a bulk assignment of OATH OTP tokens to Azure AD users for one organisation, and reports
 * the outcome through OnTaskProgress events and activity-log entries. Requests pass through a
 * fixed sequence of steps: license check, token product resolution, duplicate removal, one Azure
 * user lookup, and per-request token and permission validation. Next come assignment through the
 * V1 or V2 Azure token service chosen by the identity source and local TokenAssignment
 * persistence, then optional default sign-in changes and SafeId QR or app installs. The shared
 * BulkTokensActionResult is the ledger: once a failure with a request's RequestId is added, every
 * later stage skips that request, while warnings never stop it. Finally every warning, failure and
 * success is logged and the counts are filled in before the finished event carries the report.
 */
using Ardalis.Specification;
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.EventArguments;
using ApplicationCore.Helpers;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;
using Microsoft.Extensions.Logging;
using ApplicationCore.Enums;

namespace ApplicationCore.Services
{
    public partial class UserTokenAssignmentService:IUserTokenAssignmentService
    {

        /// <summary>
        /// Returns nothing and hands over its report only through the final OnTaskProgress event.
        /// Exceptions thrown outside the per-request try blocks escape to the caller, and no
        /// finished event is raised for them. Examples are the identity source organisation check
        /// and the Single lookups over RequestIds in the later stages.
        /// </summary>
        public async Task BulkAdTokenAssignment(
            AzureAdBulkTokenAssignmentRequest azureAdBulkTokenAssignmentRequest)

        { 
            
                // The start is announced and logged before any check, so a run rejected for
                // licenses still shows a start followed by a finished event.
                OnTaskProgress(this, new ProgressEventArgs()
                {
                    Finished = false, Message = "Bulk Assignment started"
                });
                //Log bulk assignment started
                await _activityLogService.Log(azureAdBulkTokenAssignmentRequest.OrgId, 
                    azureAdBulkTokenAssignmentRequest.NameOfUserMakingRequest, "",
                    azureAdBulkTokenAssignmentRequest.IdentitySourceId, 
                    azureAdBulkTokenAssignmentRequest.ServiceType,
                    $@"Bulk Assignment Started", ErrorType.Success,
                    ActivityType.BulkAssignment);

                //Check if organisation has enough license to perform bulk assignment
                if (!await _licenseService.DoesOrganisationHaveEnoughLicenses(
                        azureAdBulkTokenAssignmentRequest.OrgId,
                        azureAdBulkTokenAssignmentRequest.ServiceType == ServiceType.AdminConsole
                            ? LicenseType.SafeNet_Identity_AssuranceAdmin
                            : LicenseType.SafeNet_Identity_Assurance, false, false))
                {
                    //Log insufficient license error
                    await _activityLogService.Log(azureAdBulkTokenAssignmentRequest.OrgId,
                        azureAdBulkTokenAssignmentRequest.NameOfUserMakingRequest,"", azureAdBulkTokenAssignmentRequest.IdentitySourceId,
                        azureAdBulkTokenAssignmentRequest.ServiceType,
                        $@"Organisation does not have enough license to perform this action", ErrorType.InsufficientLicensesError,
                        ActivityType.BulkAssignment);

                    // Finished with an empty BulkTokensActionResult, so listeners waiting for
                    // Finished are released even though no request was examined; every count keeps
                    // its default.
                    OnTaskProgress(this, new ProgressEventArgs()
                    {
                        Finished = true, Message = "Your organisation does not have enough licenses to perform this action",
                        TaskReport = new BulkTokensActionResult()
                    });
                    return;
                }

                //get orginisation which we need later
                var organisation = await _asyncOrganisationRepository.GetByIdAsync(azureAdBulkTokenAssignmentRequest.OrgId);


                // All token products are loaded once and matched in memory below, instead of
                // running one query per request.
                var products = await _asyncTokenProductRepository.ListAllAsync();

                // Per-run cache of token batches, searched before the repository for each token.
                var tokenBatches = new List<TokenBatch>();
                // The shared ledger for the run: whether a RequestId appears in
                // FailedBulkTokenActionResults is what every later Where clause uses to skip a
                // request.
                var result = new BulkTokensActionResult();
                result.TokenIdentifierType = azureAdBulkTokenAssignmentRequest.TokenIdentifierType;
                // Counts every incoming row, including duplicates and rows that fail later;
                // NumberOfSuccessfulRequests is derived from it at the end.
                result.NumberOfRequestsProcessed = azureAdBulkTokenAssignmentRequest.BulkTokenRequests.Count;
                // Only serial-number requests need a product id, because the serial lookup below
                // filters on TokenProductId. Asset-number requests leave it unset and reach the
                // product through the asset specification.
                if (azureAdBulkTokenAssignmentRequest.TokenIdentifierType == TokenIdentifierType.SerialNumber)
                {
                    //populate the product id for the rest of the process


                    foreach (var request in azureAdBulkTokenAssignmentRequest.BulkTokenRequests)
                    {
                        //get token product.
                        var tokenProductId = products.Where(x =>
                            x.ManufacturerCode.ToLower() == request.ManufacturerCode.Trim().ToLower()
                            && x.ProductCode.ToLower() == request.ProductCode.Trim().ToLower()
                            && x.ModelCode.ToLower() == request.ModelCode.Trim().ToLower()).SingleOrDefault();

                        // Matching is case-insensitive and trims the request's codes but not the
                        // stored ones, so a request code of " ABC " matches a stored "abc" but not
                        // a stored "abc ". SingleOrDefault returns null when nothing matches,
                        // which fails the request here. If two products share all three codes it
                        // throws instead, and that exception is not caught in this method, so it
                        // ends the run.
                        if (tokenProductId == null)
                        {
                            // Recorded by RequestId, which is enough to keep this request out of
                            // the Azure user lookup and the validation loop.
                            result.FailedBulkTokenActionResults.Add(
                                new BulkTokenActionResult(request, "Token Product not found",
                                    null));
                        }
                        else
                        {
                            // Written onto the request object itself, because the serial-number
                            // token lookup later reads it from there.
                            request.TokenProductId = tokenProductId.TokenProductId;
                        }
                    }
                }

                var batched = azureAdBulkTokenAssignmentRequest.BulkTokenRequests
                    .GroupBy(x => new { Upn = x.Upn.Trim().ToLower(), SerialNumber = x.SerialNumber.Trim() })
                    .Where(g => g.Count() > 1);

                foreach (var z in batched)
                {
                    // Skip(1) keeps the first row of each group in input order; for a group of
                    // three rows, rows two and three are failed as "Duplicate Request Ignored".
                    foreach (var item in z.Skip(1))
                    {
                        result.FailedBulkTokenActionResults.Add(
                            new BulkTokenActionResult(item, $@"Duplicate Request Ignored", null,
                                false));
                    }
                }

                //retrieve identity source
                var identitySource = (AzureAdIdentitySource) await _asyncIdentitySourceRepository.GetByIdAsync(azureAdBulkTokenAssignmentRequest.IdentitySourceId);
                // The cast assumes the stored source is an AzureAdIdentitySource. A source
                // belonging to another organisation aborts the run with an exception that reaches
                // the caller, because this check sits outside every try block.
                if (identitySource.OrgId != azureAdBulkTokenAssignmentRequest.OrgId)
                {
                    throw new ArgumentException("User Directory not part of Organisation!");
                }

                //get user map from azure, getting this on its own is faster then in batches in the loop
                var azureUsersMap =
                    await _azureADService.GetUsersFromAzureAD(identitySource,
                        azureAdBulkTokenAssignmentRequest.BulkTokenRequests.Where(y => !result.FailedBulkTokenActionResults.Any(z => z.RequestId == y.RequestId))
                        .Select(x => x.Upn)
                        .Distinct().ToList());

                //get token conditions
                var tokenConditions = await _asyncTokenConditionRepository.ListAllAsync();

                // azureUsersMap was fetched once for the distinct UPNs of surviving requests; that
                // Distinct is case-sensitive and untrimmed, and each request indexes the map with
                // its own raw Upn. Any exception inside the outer try becomes a failure for that
                // request only, so one bad row does not stop the others.
                foreach (var tokenAssignmentRequest in azureAdBulkTokenAssignmentRequest.BulkTokenRequests.Where(x =>
                             !result.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId)))
                {
                    try
                    {
                        // A null entry means Azure returned no user for this UPN. An exception
                        // raised by the indexing itself would also land in the catch below and
                        // fail the request with its own message.
                        if (azureUsersMap[tokenAssignmentRequest.Upn] == null)
                        {
                            // ApplicationException marks request-level failures; only its Message
                            // reaches the report.
                            throw new ApplicationException("User not found in Azure");
                        }

                        // Declared outside the inner try so it stays in scope for the batch
                        // lookup. It is definitely assigned after that try, because every path
                        // that skips the assignment throws.
                        int? tokenId;

                        // This inner try only translates InvalidOperationException, the exception
                        // Single-style lookups raise when zero or several rows match, into "Token
                        // not found!". Every other exception passes unchanged to the outer catch.
                        try
                        {
                            Token? token = null;

                            switch (azureAdBulkTokenAssignmentRequest.TokenIdentifierType)
                            {
                                // Serial lookups are scoped by organisation, serial number and the
                                // product id resolved earlier. The product type is not rechecked
                                // on this path, because the product came from the product match.
                                case TokenIdentifierType.SerialNumber:
                                    token = (await _asyncTokenRepository.SingleAsync(new TokenFilterSpecification(
                                        azureAdBulkTokenAssignmentRequest.OrgId, tokenAssignmentRequest.SerialNumber,
                                        tokenAssignmentRequest.TokenProductId)));
                                    break;
                                case TokenIdentifierType.AssetNumber:
                                    token = await _asyncTokenRepository.SingleAsync(new TokenByOrgIdAndAssetNumberWithProductSpecification(
                                        azureAdBulkTokenAssignmentRequest.OrgId, tokenAssignmentRequest.AssetNumber));
                                    // Asset numbers carry no product codes, so the token's loaded
                                    // TokenProduct is checked here, and anything other than an
                                    // OATH OTP product fails the request.
                                    if (token.TokenProduct.TokenProductType != TokenProductType.OathOtpToken)
                                    {
                                        throw new ArgumentException("Token found is not an OATH token");
                                    }
                                    break;
                                // Reached for any identifier type other than the two handled;
                                // every surviving request then fails with this message.
                                default:
                                    throw new ArgumentException("Unknown token identifier type");
                            }

                            //check if user can assign from Token Store. Using Token here to test itterated or non itterated serial numbers
                            if (!await PermissionsHelper.CanUserOperateResource(
                                     azureAdBulkTokenAssignmentRequest.PermissionsClaimValue,
                                     token, "ASN"))
                            {
                                // The token itself is passed to PermissionsHelper with "ASN", and
                                // with "ACT" when activating. The "ACT" check runs only when
                                // ActivateTokens is set, so a caller without that right can still
                                // assign.
                                throw new AuthorizationException(
                                    "You are not authorized to allocate Tokens from this Token Store");
                            }

                            //check if user can activate from Token Store, if needed
                            if (azureAdBulkTokenAssignmentRequest.ActivateTokens
                                && !await PermissionsHelper.CanUserOperateResource(
                                    azureAdBulkTokenAssignmentRequest.PermissionsClaimValue,
                                    token, "ACT"))
                            {
                                throw new AuthorizationException(
                                    "You are not authorized to activate Tokens from this Token Store");
                            }

                            // A token whose condition id matches an entry with CanBeAssigned false
                            // is rejected, with the condition's Name in the message. A token whose
                            // condition id matches no entry passes this check.
                            if (tokenConditions.Count > 0 &&
                                tokenConditions.Any(x => x.TokenConditionId == token.TokenConditionId &&
                                                         !x
                                                             .CanBeAssigned))
                            {
                                // First finds an entry here, because the Any above has just
                                // matched the same id.
                                var condition = tokenConditions.Where(x =>
                                    x.TokenConditionId == token.TokenConditionId).First();

                                throw new ApplicationException(
                                    "This token cannot be assigned as its current condition is set to " +
                                    condition.Name);
                            }


                            tokenId = token
                                .TokenId;

                            // With OneUserPerIdentitySourceToken set, any existing assignment of
                            // this token in the same identity source, to any user, blocks the
                            // request. Without the flag this check does not run.
                            if (identitySource.OneUserPerIdentitySourceToken)
                            {
                                var tokenAssignedCount = await _asyncTokenAssignmentRepository.CountAsync(
                                    new TokenAssignmentByIdentitySourceIdAndTokenIdSpecification(
                                        identitySource.IdentitySourceId, (int) tokenId));

                                if (tokenAssignedCount > 0)
                                {
                                    // Checked after the permission and condition checks, so a
                                    // caller lacking rights gets the permission message first.
                                    throw new AuthorizationException("Token already assigned!");
                                }
                            }
                        }
                        catch (InvalidOperationException)
                        {
                            throw new ApplicationException("Token not found!");
                        }

                        //check if user can assign to user
                        if (!await PermissionsHelper.CanUserOperateResource(
                                azureAdBulkTokenAssignmentRequest.PermissionsClaimValue, azureUsersMap[tokenAssignmentRequest.Upn],
                                "ASN"))
                        {
                            // The user-side checks repeat the same codes against the Azure user
                            // object, so assigning needs "ASN" on both the token and the user.
                            throw new AuthorizationException("You are not authorized to assign Tokens to this user");
                        }

                        //check if user can activate for user, if needed
                        if (azureAdBulkTokenAssignmentRequest.ActivateTokens
                            && !await PermissionsHelper.CanUserOperateResource(
                                azureAdBulkTokenAssignmentRequest.PermissionsClaimValue, azureUsersMap[tokenAssignmentRequest.Upn],
                                "ACT"))
                        {
                            throw new AuthorizationException("You are not authorized to activate this users tokens");
                        }

                        // The OATH record is stored on the request with its product, because the
                        // SafeId steps below read OathOtpToken and its TokenProduct from the
                        // request.
                        var oathToken = await _oathTokenRepository.GetOathOtpTokenWithTokenProduct((int) tokenId);
                        tokenAssignmentRequest.OathOtpToken = oathToken;

                        //get the token batch that matches the serial number
                        long parsedSerial = long.Parse(oathToken.SerialNumber);
                        // The serial is parsed as a number for the range test. A non-numeric
                        // serial throws FormatException, which the outer catch records as this
                        // request's failure. Both bounds are inclusive: once a batch for product 7
                        // covering 1000 to 1999 is fetched for serial 1500, it also answers serial
                        // 1999 without another query.
                        var tokenBatch = tokenBatches.FirstOrDefault(x =>
                            x.TokenProductId == oathToken.TokenProductId && x.StartSerialNumber <= parsedSerial &&
                            x.EndSerialNumber >= parsedSerial);
                        // On a cache miss the repository is asked. Only found batches are cached,
                        // so a later token from an uncovered range queries again.
                        if (tokenBatch == null)
                        {
                            tokenBatch = await _asyncTokenBatchRepository.FirstOrDefaultAsync(
                                new TokenBatchByTokenProductIdSAndSerialNumberSpecification(
                                    oathToken.TokenProductId, parsedSerial));
                            if (tokenBatch != null)
                            {
                                tokenBatches.Add(tokenBatch);
                            }


                        }

                        // Stays null when no batch range covers the serial; nothing here rejects
                        // that.
                        tokenAssignmentRequest.TokenBatch = tokenBatch;
                        // UUID is the Azure user's Id, taken from the same map entry checked at
                        // the top of the loop.
                        tokenAssignmentRequest.UUID = azureUsersMap[tokenAssignmentRequest.Upn].Id;
                    }
                    catch (Exception error)
                    {
                        // The failure carries the request's RequestId, so every later stage
                        // ignores it; the message is the exception's, such as "Token not found!".
                        result.FailedBulkTokenActionResults.Add(
                            new BulkTokenActionResult(tokenAssignmentRequest, error.Message,
                                null, false));
                        // Logged at debug level only; the activity-log entry for this failure is
                        // written at the end.
                        _logger.LogDebug("Error: " + error.Message);
                    }
                }

                // The Azure stage and all optional steps run only if at least one request survived
                // validation; otherwise control falls straight to logging.
                if (azureAdBulkTokenAssignmentRequest.BulkTokenRequests.Where(x =>
                        !result.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId)).Count() > 0)
                {
                    // Holds the per-request outcomes returned by whichever Azure service runs;
                    // every later step reads this list rather than the request list.
                    List<BulkTokenActionResult> assignmentAndActivationResults;
                    //Azure assignment and upload
                    if (!identitySource.UseNewApi)
                    {
                        // Progress events from the token service are re-raised with this service
                        // as the sender, so one listener sees the whole run. The V1 service also
                        // receives the requesting user id and the key vault id, which the V2 call
                        // does not take.
                        _azureADTokenService.OnTaskProgress += (o, e) => { OnTaskProgress(this, e); };
                        assignmentAndActivationResults =
                            await _azureADTokenService.AssignTokens(identitySource, azureAdBulkTokenAssignmentRequest.BulkTokenRequests.Where(x =>
                                !result.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId)).ToList(),
                                azureAdBulkTokenAssignmentRequest.ActivateTokens,
                                azureAdBulkTokenAssignmentRequest.UserIdMakingRequest,
                                azureAdBulkTokenAssignmentRequest.AzureKeyVaultId);


                    }
                    else
                    {
                        // UseNewApi on the identity source picks this V2 service; it receives the
                        // same filtered list of surviving requests.
                        _azureAdV2TokenService.OnTaskProgress += (o, e) => { OnTaskProgress(this, e); };

                        assignmentAndActivationResults =
                            await _azureAdV2TokenService.AssignTokens(identitySource,
                                azureAdBulkTokenAssignmentRequest.BulkTokenRequests.Where(x =>
                                !result.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId)).ToList(),
                                azureAdBulkTokenAssignmentRequest.ActivateTokens);
                    }

                    // A result can carry a warning, an error or both, and it is added to each list
                    // whose field is set.
                    result.BulkTokenActionResultWarnings.AddRange(
                        assignmentAndActivationResults.Where(x => x.Warning != null));
                    // Errors from Azure join the failure ledger, so they are logged and counted as
                    // failed.
                    result.FailedBulkTokenActionResults.AddRange(
                        assignmentAndActivationResults.Where(x => x.Error != null));

                    // The persisted set is results with no error plus results flagged
                    // ActivationError, even when their Error is set. Such a result is saved with
                    // Activated false. The same filter defines the successful set for the sign-in
                    // and SafeId steps below.
                    foreach (var activationAndUploadResult in assignmentAndActivationResults.Where(x =>
                                 x.ActivationError || x.Error == null))
                    {
                        try
                        {
                            //save token assignment if it doesn't exist
                            var existingTokenAssignment = await _asyncTokenAssignmentRepository.FirstOrDefaultAsync(
                                new TokenAssignmentByIdentitySourceIdAndUserUuidAndTokenIdSpecification(
                                    (int) activationAndUploadResult.TokenId, identitySource.IdentitySourceId,
                                    azureUsersMap[activationAndUploadResult.Upn].Id));

                            // Keyed on token id, identity source id and Azure user id, so a rerun
                            // for the same token and user updates the existing row instead of
                            // inserting a second one.
                            if (existingTokenAssignment == null)
                            {
                                // Activated is true only when activation was requested and did not
                                // fail. Upn and UserDisplayName are stored only when the identity
                                // source's StoreTokenAssignment flags allow it, and are null
                                // otherwise.
                                await _asyncTokenAssignmentRepository.AddAsync(new TokenAssignment()
                                {
                                    IdentitySourceId = identitySource.IdentitySourceId,
                                    TokenId = (int) activationAndUploadResult.TokenId,
                                    IdentitySourceUserUuid = azureUsersMap[activationAndUploadResult.Upn].Id,
                                    Activated = azureAdBulkTokenAssignmentRequest.ActivateTokens &&
                                                !activationAndUploadResult.ActivationError,
                                    OrgId = azureAdBulkTokenAssignmentRequest.OrgId,
                                    TokenProductType = TokenProductType.OathOtpToken,
                                    AlternativeAssignmentProcess = false,
                                    Upn = identitySource.StoreTokenAssignmentUpn
                                        ? activationAndUploadResult.Upn
                                        : null,
                                    UserDisplayName = identitySource.StoreTokenAssignmentUserDisplayName
                                        ? azureUsersMap[activationAndUploadResult.Upn].DisplayName
                                        : null
                                });
                            }
                            else if (azureAdBulkTokenAssignmentRequest.ActivateTokens)
                            {
                                // An existing row changes only when activating: a failed
                                // activation sets false and a successful one sets true. Without
                                // ActivateTokens it is left as it is.
                                existingTokenAssignment.Activated = !activationAndUploadResult.ActivationError;
                                await _asyncTokenAssignmentRepository.UpdateAsync(existingTokenAssignment);
                            }
                        }
                        catch (Exception error)
                        {
                            // A save error is only logged and adds nothing to result, so the
                            // request can still be counted and logged as successful.
                            _logger.LogError(error,
                                "Error occured whilst saving token assignment in bulk operaiton");
                        }
                    }

                    #region Set default authentication method

                    // Default sign-in changes run only when requested, and only for the same
                    // successful set that was persisted above.
                    if (azureAdBulkTokenAssignmentRequest.SetDefaultSignInToCode)
                    {
                        var successfulTokenAssignments = assignmentAndActivationResults.Where(x =>
                            x.ActivationError || x.Error == null).ToList();


                        List<BulkTokenActionResult> setDefaultSignInMethodResults = new List<BulkTokenActionResult>();

                        // Number of tasks to start with
                        int batchSize = 20;

                        // Calculate the number of tasks based on the batch size
                        int numberOfBatches =
                            (int) Math.Ceiling((double) successfulTokenAssignments.Count() / batchSize);

                        // Works in batches of 20: 45 successful results give ceil(45 / 20.0) = 3
                        // batches of 20, 20 and 5, while zero results give no batches.
                        for (int i = 0; i < numberOfBatches; i++)
                        {
                            // A batch's tasks start as the loop creates them and are awaited
                            // together, so at most 20 changes run at once and each batch ends
                            // before the next begins.
                            var tasks = new List<Task<BulkTokenActionResult>>();

                            foreach (var currentDefaultMethodChangeToCodeRequest in successfulTokenAssignments.Skip(i *
                                                                                        batchSize)
                                                                                    .Take(batchSize))
                            {
                                // "SDSM" is checked per user before a task is created; a denied
                                // user gets a warning and no task.
                                if (await PermissionsHelper.CanUserOperateResource(
                                        azureAdBulkTokenAssignmentRequest.PermissionsClaimValue,
                                        azureUsersMap[currentDefaultMethodChangeToCodeRequest.Upn],
                                        "SDSM"))
                                {
                                    // The original request is found by RequestId with Single,
                                    // outside any try, so a missing or repeated RequestId throws
                                    // out of the run.
                                    var task = SetDefaultAzureUserSignInMethodToCode(identitySource,
                                                                azureAdBulkTokenAssignmentRequest.BulkTokenRequests.Single(x=>x.RequestId == 
                                                                currentDefaultMethodChangeToCodeRequest.RequestId),
                                                                azureAdBulkTokenAssignmentRequest.UserIdMakingRequest, 
                                                                azureAdBulkTokenAssignmentRequest.AzureKeyVaultId);
                                    tasks.Add(task);
                                }
                                else
                                {
                                    BulkTokenActionResult bulkActionWarningResult =
                                        new BulkTokenActionResult()
                                        {
                                            Upn = currentDefaultMethodChangeToCodeRequest.Upn,
                                            ManufacturerCode = currentDefaultMethodChangeToCodeRequest.ManufacturerCode,
                                            ModelCode = currentDefaultMethodChangeToCodeRequest.ModelCode,
                                            ProductCode = currentDefaultMethodChangeToCodeRequest.ProductCode,
                                            SerialNumber = currentDefaultMethodChangeToCodeRequest.SerialNumber,
                                            Warning =
                                                "You do not have permission to change the default signin method for this user",
                                            AssetNumber =  currentDefaultMethodChangeToCodeRequest.AssetNumber,
                                            RequestId = currentDefaultMethodChangeToCodeRequest.RequestId,
                                        };

                                    result.BulkTokenActionResultWarnings.Add(bulkActionWarningResult);
                                }

                            }
                            // Task.WhenAll returns results in task order. A task that throws,
                            // rather than returning an Error, makes this await throw out of the
                            // method.
                            setDefaultSignInMethodResults.AddRange(await Task.WhenAll(tasks));
                        }


                        // A failed change becomes a warning, not a failure, so the assignment
                        // still counts as successful; the error text is appended directly after
                        // the fixed prefix.
                        foreach (var failedChange in setDefaultSignInMethodResults.Where(x =>
                                     !string.IsNullOrWhiteSpace(x.Error)))
                        {
                            // Maps the failed change back to its request, so the warning carries
                            // that request's token identifiers.
                            var bulkTokenRequest = azureAdBulkTokenAssignmentRequest.BulkTokenRequests.Single(x => x.RequestId == failedChange.RequestId);
                            BulkTokenActionResult bulkActionFailResult =
                                new BulkTokenActionResult()
                                {
                                    Upn = bulkTokenRequest.Upn,
                                    ManufacturerCode = bulkTokenRequest.ManufacturerCode,
                                    ModelCode = bulkTokenRequest.ModelCode,
                                    ProductCode = bulkTokenRequest.ProductCode,
                                    SerialNumber = bulkTokenRequest.SerialNumber,
                                    Warning = "Unable to set default authentication method to code" + failedChange.Error,
                                    RequestId = bulkTokenRequest.RequestId,
                                    AssetNumber = bulkTokenRequest.AssetNumber
                                };

                            result.BulkTokenActionResultWarnings.Add(bulkActionFailResult);
                        }
                    }

                    #endregion


                    #region SafeId Tokens

                    // Runs for any install type other than None; QrCode, SafeIdApp and
                    // QrCodeAndSafeIdApp select which of the two sub-steps below run.
                    if (azureAdBulkTokenAssignmentRequest.SafeIdTokenInstallType != SafeIdTokenInstallType.None)
                    {
                        //Get policy for SafeId tokens
                        var otpTokenPolicySpec = new OtpTokenPolicyByOrgIdSpecification(organisation.OrgId);
                        // Uses First semantics, so an organisation with no OTP token policy throws
                        // here and, being outside any try, ends the run.
                        var otpTokenPolicy = await _asyncOtpTokenPolicyRepository.FirstAsync(otpTokenPolicySpec);

                        //generate passwords for requests

                        Dictionary<string, string> passwordByRequestId = new Dictionary<string, string>();
                        // Passwords are made once per successful request, so the QR email and the
                        // app install for the same request share one password.
                        foreach (var activationAndUploadResult in assignmentAndActivationResults.Where(x =>
                                     x.ActivationError || x.Error == null))
                        {
                            string? requestPassword = null;
                            // With QREncrypted false nothing is stored, and both sub-steps pass a
                            // null password instead of indexing the dictionary.
                            if (otpTokenPolicy.QREncrypted)
                            {
                                requestPassword = _safeIdService.GenerateRandomPassword(otpTokenPolicy.QRPassLength,
                                    otpTokenPolicy.QRPassComplexity);

                                // Keyed by RequestId; a second result with the same id makes Add
                                // throw, outside any try.
                                passwordByRequestId.Add(activationAndUploadResult.RequestId, requestPassword);
                            }
                        }

                        // QR codes are sent one at a time, each awaited before the next.
                        if (azureAdBulkTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCode ||
                            azureAdBulkTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCodeAndSafeIdApp)
                        {
                            foreach (var activationAndUploadResult in assignmentAndActivationResults.Where(x =>
                                         x.ActivationError || x.Error == null))
                            {
                                //get actual request token
                                var tokenAssignmentRequest =
                                    azureAdBulkTokenAssignmentRequest.BulkTokenRequests.Single(x =>
                                        x.RequestId == activationAndUploadResult.RequestId);
                                // Everything inside, including the "CQR" denial thrown below,
                                // becomes a warning for this request; QR problems never fail the
                                // assignment.
                                try
                                {
                                    if (await PermissionsHelper.CanUserOperateResource(
                                            azureAdBulkTokenAssignmentRequest.PermissionsClaimValue,
                                            azureUsersMap[tokenAssignmentRequest.Upn],
                                            "CQR"))
                                    {
                                        // The UPN fills two parameters, and the password is looked
                                        // up only when encryption is on, which matches how the
                                        // dictionary was filled.
                                        await _safeIdService.SendQrCode(tokenAssignmentRequest.OathOtpToken,
                                            (OathOtpTokenProduct) tokenAssignmentRequest.OathOtpToken.TokenProduct,
                                            organisation,
                                            GetEmailAddressFromAdUser(
                                                azureUsersMap[tokenAssignmentRequest.Upn]),
                                            otpTokenPolicy, tokenAssignmentRequest.Upn, tokenAssignmentRequest.Upn,
                                            otpTokenPolicy.QREncrypted
                                                ? passwordByRequestId[tokenAssignmentRequest.RequestId]
                                                : null);
                                    }
                                    else
                                    {
                                        // Thrown only to reach the catch, so a denied user gets
                                        // the warning "Unable to email QR Code You are not
                                        // authorized to create QR Codes for this user".
                                        throw new AuthorizationException(
                                            "You are not authorized to create QR Codes for this user");
                                    }
                                }
                                catch (Exception error)
                                {
                                    BulkTokenActionResult bulkActionWarningResult =
                                        new BulkTokenActionResult()
                                        {
                                            Upn = tokenAssignmentRequest.Upn,
                                            ManufacturerCode = tokenAssignmentRequest.ManufacturerCode,
                                            ModelCode = tokenAssignmentRequest.ModelCode,
                                            ProductCode = tokenAssignmentRequest.ProductCode,
                                            SerialNumber = tokenAssignmentRequest.SerialNumber,
                                            Warning = "Unable to email QR Code " +
                                                      error.Message,
                                            RequestId = tokenAssignmentRequest.RequestId,
                                            AssetNumber = tokenAssignmentRequest.AssetNumber
                                        };

                                    result.BulkTokenActionResultWarnings.Add(bulkActionWarningResult);
                                    _logger.LogDebug("Warning: " + error.Message);
                                }
                            }
                        }

                       

                        // The app path collects every permitted install into one request object
                        // and calls the service once.
                        if (azureAdBulkTokenAssignmentRequest.SafeIdTokenInstallType ==
                            SafeIdTokenInstallType.SafeIdApp ||
                            azureAdBulkTokenAssignmentRequest.SafeIdTokenInstallType ==
                            SafeIdTokenInstallType.QrCodeAndSafeIdApp
                           )
                        {
                            //Get token product
                            var safeIdTokenProduct = (OathOtpTokenProduct)azureAdBulkTokenAssignmentRequest.BulkTokenRequests.First(x=>x.OathOtpToken != null).OathOtpToken.TokenProduct;

                            // Every install uses the product of the first request holding an
                            // OathOtpToken. One always exists here, because each request that
                            // survived validation had it set. The cast assumes that product is an
                            // OathOtpTokenProduct.
                            var safeIdServiceBulkInstallActionRequest =
                                 new SafeIdServiceBulkInstallActionRequest(organisation,
                                     safeIdTokenProduct, otpTokenPolicy);

                            foreach (var activationAndUploadResult in assignmentAndActivationResults.Where(x =>
                                         x.ActivationError || x.Error == null))
                            {
                                //get actual request token
                                var tokenAssignmentRequest =
                                    azureAdBulkTokenAssignmentRequest.BulkTokenRequests.Where(x =>
                                        x.RequestId == activationAndUploadResult.RequestId).Single();

                                // "IAT" is checked per user; denied users get a warning and are
                                // left out of the install batch.
                                if (await PermissionsHelper.CanUserOperateResource(
                                        azureAdBulkTokenAssignmentRequest.PermissionsClaimValue,
                                        azureUsersMap[tokenAssignmentRequest.Upn],
                                        "IAT"))
                                {
                                    //add bulk request
                                    try
                                    {
                                        // Only an ArgumentException raised while building or
                                        // adding the entry is caught. UserUuid, AccountName and
                                        // SasIdentity are all set to the UPN, not the Azure id,
                                        // and Password follows the same encryption rule as the QR
                                        // step.
                                        safeIdServiceBulkInstallActionRequest.InstallRequests.Add(
                                            new SafeIdServiceBulkInstallRequest()
                                            {
                                                RequestId = tokenAssignmentRequest.RequestId,
                                                EmailAddress = GetEmailAddressFromAdUser(
                                                    azureUsersMap[tokenAssignmentRequest.Upn]),
                                                OathOtpToken = tokenAssignmentRequest.OathOtpToken,
                                                UserUuid = tokenAssignmentRequest.Upn,
                                                AccountName = tokenAssignmentRequest.Upn,
                                                Password = otpTokenPolicy.QREncrypted
                                                    ? passwordByRequestId[tokenAssignmentRequest.RequestId]
                                                    : null,
                                                SasIdentity = tokenAssignmentRequest.Upn
                                            }
                                        );
                                    }
                                    catch (ArgumentException e)
                                    {
                                        result.BulkTokenActionResultWarnings.Add(new BulkTokenActionResult(
                                            tokenAssignmentRequest, null,
                                            "Unable to install SafeID App Token " +
                                            e.Message
                                        ));
                                    }
                                }
                                else
                                {
                                    result.BulkTokenActionResultWarnings.Add(new BulkTokenActionResult(
                                        tokenAssignmentRequest, null,
                                        "You are not authorized to install a SafeID App Token for this user"
                                    ));
                                }
                            }

                            //call sas service
                            try
                            {
                                // Only results with an ErrorMessage are reported; each is matched
                                // back to its request by RequestId and becomes a warning.
                                foreach (var bulkSafeIdAppTokenInstallResult in (await _safeIdService
                                                 .BulkSafeIdAppTokenInstall(safeIdServiceBulkInstallActionRequest)).Where(x=>x.ErrorMessage != null))
                                {
                                    var tokenAssignmentRequest = azureAdBulkTokenAssignmentRequest.BulkTokenRequests
                                        .Where(x => x.RequestId == bulkSafeIdAppTokenInstallResult.RequestId)
                                        .Single();
                                    result.BulkTokenActionResultWarnings.Add(new BulkTokenActionResult(
                                        tokenAssignmentRequest, null,
                                        "Unable to install SafeID App Token " +
                                        bulkSafeIdAppTokenInstallResult.ErrorMessage
                                    ));
                                    _logger.LogDebug("Warning: " +
                                                     bulkSafeIdAppTokenInstallResult.ErrorMessage);
                                }
                            }
                            catch (Exception error)
                            {
                                // If the service call itself throws, no per-request outcome is
                                // known. Every successful request then gets the same warning,
                                // including requests already warned as unauthorised above.
                                foreach (var activationAndUploadResult in assignmentAndActivationResults.Where(x =>
                                             x.ActivationError || x.Error == null))
                                {
                                    //get actual request token
                                    var tokenAssignmentRequest =
                                        azureAdBulkTokenAssignmentRequest.BulkTokenRequests.Where(x =>
                                            x.RequestId == activationAndUploadResult.RequestId).Single();

                                   
                                    result.BulkTokenActionResultWarnings.Add(new BulkTokenActionResult(
                                        tokenAssignmentRequest, null,
                                        "Unable to install SafeID App Token due to error on SafeID app service"
                                    ));
                                }

                                // Logged at error level with the exception's message only.
                                _logger.LogError("Error while calling SAS: " +
                                                 error.Message);
                            }
                        }
                    }

                    #endregion SafeId Tokens
                }

                #region logResults

                // Warnings are logged before failures and successes; a request appears once per
                // warning entry when several steps warned about it.
                foreach (var warning in result.BulkTokenActionResultWarnings)
                {
                    await _activityLogService.Log(identitySource.OrgId, azureAdBulkTokenAssignmentRequest.NameOfUserMakingRequest, warning.Upn,
                        identitySource.IdentitySourceId,
                        azureAdBulkTokenAssignmentRequest.ServiceType, $@"The warning, {warning.Warning}, occured when Token {warning.SerialNumber
                        } was assigned to user {warning.Upn}.", ErrorType.UnknownErrorType,
                        ActivityType.BulkAssignment);
                }

                //log fails
                foreach (var failedOperation in result.FailedBulkTokenActionResults)
                {
                    // Failures include duplicates, validation errors and Azure errors, each logged
                    // with its Error text appended right after the sentence.
                    await _activityLogService.Log(identitySource.OrgId, azureAdBulkTokenAssignmentRequest.NameOfUserMakingRequest, failedOperation.Upn,
                        identitySource.IdentitySourceId,
                        azureAdBulkTokenAssignmentRequest.ServiceType, $@"Token {failedOperation.SerialNumber} was not assigned to user {failedOperation.Upn}.{failedOperation.Error}", ErrorType.UnknownErrorType,
                        ActivityType.BulkAssignment);
                }

                //log successes
                foreach (var tokenAssignmentRequest in azureAdBulkTokenAssignmentRequest.BulkTokenRequests.Where(x =>
                             !result.FailedBulkTokenActionResults.Any(f => f.RequestId == x.RequestId)
                             && !result.BulkTokenActionResultWarnings.Any(w=>w.RequestId == x.RequestId)))
                {
                    // Only requests with neither a failure nor a warning are logged as successes,
                    // so an assigned but warned request is logged only through its warnings.
                    await _activityLogService.Log(identitySource.OrgId, azureAdBulkTokenAssignmentRequest.NameOfUserMakingRequest, tokenAssignmentRequest.Upn,
                        identitySource.IdentitySourceId,
                        azureAdBulkTokenAssignmentRequest.ServiceType, $@"Token {tokenAssignmentRequest.SerialNumber
                        } was assigned to user {tokenAssignmentRequest.Upn}", ErrorType.Success,
                        ActivityType.BulkAssignment);

                    // The extra activation entry depends only on the ActivateTokens flag.
                    if (azureAdBulkTokenAssignmentRequest.ActivateTokens)
                    {
                        await _activityLogService.Log(identitySource.OrgId, azureAdBulkTokenAssignmentRequest.NameOfUserMakingRequest,
                            tokenAssignmentRequest.Upn, identitySource.IdentitySourceId,
                            azureAdBulkTokenAssignmentRequest.ServiceType, $@"Token {tokenAssignmentRequest.SerialNumber
                            } was activated for user {tokenAssignmentRequest.Upn}", ErrorType.Success,
                            ActivityType.BulkAssignment);
                    }
                }

                // Counts warning entries, not distinct requests.
                result.NumberOfRequestWarnings = result.BulkTokenActionResultWarnings.Count;
                result.NumberOfFailedRequests = result.FailedBulkTokenActionResults.Count;
                // Successes are all rows minus failure entries, so warned requests count as
                // successful: 10 rows with 2 failures and 3 warnings give 8 successful and 3
                // warnings.
                result.NumberOfSuccessfulRequests = result.NumberOfRequestsProcessed - result.NumberOfFailedRequests;

                #endregion

                // Carries the filled report; this event is the only way the caller receives it.
                OnTaskProgress(this, new ProgressEventArgs()
                {
                    Finished = true, Message = "Bulk Assignment complete", TaskReport = result
                });
        }
    }
}
