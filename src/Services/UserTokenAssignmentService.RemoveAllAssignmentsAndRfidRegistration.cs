/*
 * Covers several token lifecycle operations: removing every assignment from a token across Azure
 * AD, Okta and SalesForce identity sources, generating a random FIDO PIN from a policy,
 * bulk-resyncing Azure TOTP tokens, and registering RFID tokens to users. Removal calls each
 * external directory first, and only afterwards drops the matching TokenAssignment entries and
 * saves the token through _asyncTokenRepository. The bulk resync checks each request in stages and
 * records failures in one BulkTokensActionResult keyed by RequestId. Only the requests that pass
 * every stage go to _azureADTokenService.ResyncTokens, with progress reported through
 * OnTaskProgress. RFID registration imports the token through _tokenImportService before it adds
 * the assignment, in one path with permission checks and one without.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Entities.Email;
using ApplicationCore.EventArguments;
using ApplicationCore.Exceptions;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ApplicationCore.Enums;

namespace ApplicationCore.Services
{
    public partial class UserTokenAssignmentService : IUserTokenAssignmentService
    {
        /// <summary>
        /// Unassigns the token from each external identity source that holds one of its
        /// assignments, then removes those assignments from the token and saves it. Errors reported
        /// by Okta or SalesForce give Success = false but do not stop the loop. Any thrown
        /// exception is turned into a failed result instead of propagating.
        /// </summary>
        public async Task<RemoveAllTokenAssignmentsFromTokenResult> RemoveAllTokenAssignmentsFromToken(
            Token token,
            List<IdentitySource> identitySources,
            bool removeTokenFromIdsInventory,
            string userIdMakingRequest,
            int? azureKeyVaultId)
        {
            // Collects only the assignments whose remote side was actually handled. Both the
            // normal path and the catch block use this list to decide what to drop locally.
            var tokenAssignmentsUnassgined = new List<TokenAssignment>();
            // Tells the catch block whether the exception came from inside the loop or from the
            // final save. This keeps the catch block from repeating a save that has already
            // failed.
            var unassignmentLoopFinished = false;
            try
            {
                var atLeastOneError = false;

                // Removals are deferred until after this loop, so the collection being enumerated
                // is not changed during the iteration.
                foreach (var tokenAssignment in token.TokenAssignments)
                {
                    // An assignment whose IdentitySourceId has no match in identitySources is
                    // skipped completely and stays on the token.
                    var identitySource = identitySources.FirstOrDefault(x =>
                        x.IdentitySourceId == tokenAssignment.IdentitySourceId);

                    if (identitySource != null)
                    {
                        if (identitySource is AzureAdIdentitySource azure)
                        {
                            if (token.TokenProduct is OathOtpTokenProduct)
                            {
                                // Assignments made through the alternative process are removed as
                                // a software OATH authentication method, identified by
                                // ExternalTokenId, instead of through the token services.
                                if (!tokenAssignment.AlternativeAssignmentProcess)
                                {
                                    // The user is fetched because the old API unassigns by Upn and
                                    // the new API by user Id.
                                    var user = await _azureADService.GetUserFromAzureById(azure,
                                        tokenAssignment.IdentitySourceUserUuid);
                                    if (!azure.UseNewApi)
                                    {
                                        await _azureADTokenService.UnassignToken(azure, user.Upn, token.SerialNumber,
                                            userIdMakingRequest, azureKeyVaultId);
                                    }
                                    else
                                    {
                                        // On the new API, removeTokenFromIdsInventory decides
                                        // between deleting the token from Azure entirely and only
                                        // unassigning it from this user.
                                        if (removeTokenFromIdsInventory)
                                        {
                                            await _azureAdV2TokenService.DeleteToken(azure, token.TokenId,
                                                token.SerialNumber);
                                        }
                                        else
                                        {
                                            await _azureAdV2TokenService.UnassignToken(azure, user.Id, null,
                                                token.SerialNumber);
                                        }
                                    }
                                }
                                else
                                {
                                    await _azureUserAuthenticationMethodsService
                                        .DeleteSoftwareOathAuthenticationMethodNoPermissionCheck(azure,
                                            tokenAssignment.IdentitySourceUserUuid, tokenAssignment.ExternalTokenId);
                                }

                                // Reached only when the calls above return without throwing. An
                                // exception skips this line and leads to the catch block, where
                                // earlier entries in the list are still removed locally.
                                tokenAssignmentsUnassgined.Add(tokenAssignment);
                            }
                            else if (token.TokenProduct is FidoTokenProduct)
                            {
                                // The FIDO method is matched by a display name that begins with
                                // the serial number followed by "/". For example, serial 12345
                                // matches "12345/Key" but not "123456/Key".
                                var authMethod = (await _azureUserAuthenticationMethodsService.GetFido2AuthenticationMethods(azure, tokenAssignment.IdentitySourceUserUuid)).FirstOrDefault(x => x.DisplayName.StartsWith(token.SerialNumber + "/"));

                                if (authMethod != null)
                                {
                                    // When no matching method exists, nothing is deleted remotely,
                                    // yet the assignment is still treated as removed below.
                                    await _azureUserAuthenticationMethodsService.DeleteFido2AuthenticationMethodNoPermissionCheck(azure, tokenAssignment.IdentitySourceUserUuid, authMethod.Id);
                                }
                                
                                tokenAssignmentsUnassgined.Add(tokenAssignment);
                            }
                            else if (token.TokenProduct is DeviceFingerprintTokenProduct || token.TokenProduct is RfidTokenProduct)
                            {
                                // Nothing to do
                            }
                            else
                            {
                                // Thrown from inside the loop, so the catch block still drops and
                                // saves any assignments already unassigned before this one.
                                throw new Exception("Unknown token product type");
                            }
                        }
                        else if (identitySource is OktaIdentitySource okta)
                        {
                            if (token.TokenProduct is OathOtpTokenProduct)
                            {
                                var result = await _oktaService.UnassignOktaUserToken(okta,
                                    tokenAssignment.IdentitySourceUserUuid, tokenAssignment.ExternalTokenId);

                                // A failed Okta call leaves the assignment on the token and flags
                                // the overall result as failed, while the loop goes on to the
                                // remaining assignments.
                                if (result.Error)
                                {
                                    atLeastOneError = true;
                                    continue;
                                }

                                tokenAssignmentsUnassgined.Add(tokenAssignment);
                            }
                            else if (token.TokenProduct is DeviceFingerprintTokenProduct || token.TokenProduct is RfidTokenProduct)
                            {
                                // Nothing to do
                            }
                            else
                            {
                                throw new NotImplementedException(
                                    "Unassignment process for token product has not been implemented");
                            }
                        }
                        else if (identitySource is SalesForceIdentitySource salesForce)
                        {
                            if (token.TokenProduct is OathOtpTokenProduct)
                            {
                                if (token.TokenProduct is OathOtpTokenProduct)
                                {
                                    // The SalesForce unassignment is identified only by the
                                    // external token id; the user uuid is not passed.
                                    var result = await _salesForceService.UnassignSalesForceUserToken(salesForce,
                                        tokenAssignment.ExternalTokenId);

                                    if (result.Error)
                                    {
                                        atLeastOneError = true;
                                        continue;
                                    }

                                    tokenAssignmentsUnassgined.Add(tokenAssignment);
                                }
                                else
                                {
                                    throw new Exception("SalesForce FIDO token unassignment has not been implemented");
                                }
                            }
                            else if (token.TokenProduct is DeviceFingerprintTokenProduct || token.TokenProduct is RfidTokenProduct)
                            {
                                // Nothing to do
                            }
                            else
                            {
                                throw new NotImplementedException(
                                    "Unassignment process for token product has not been implemented");
                            }
                        }
                    }
                }

                // Set before the save, so that if UpdateAsync throws, the catch block does not
                // attempt the same save a second time.
                unassignmentLoopFinished = true;
                foreach (var tokenAssignment in tokenAssignmentsUnassgined)
                {
                    token.TokenAssignments.Remove(tokenAssignment);
                }

                await _asyncTokenRepository.UpdateAsync(token);

                // Returned after the successful removals have already been saved. A false result
                // can therefore still mean that some assignments were removed.
                if (atLeastOneError)
                {
                    return new RemoveAllTokenAssignmentsFromTokenResult
                    {
                        Success = false, ErrorMessage = "One of more token assignments could not be removed."
                    };
                }

                return new RemoveAllTokenAssignmentsFromTokenResult
                {
                    Success = true
                };
            }
            catch (Exception e)
            {
                // Assignments already removed remotely before the error are still dropped locally.
                if (!unassignmentLoopFinished && tokenAssignmentsUnassgined.Count > 0)
                {
                    foreach (var unassigned in tokenAssignmentsUnassgined)
                    {
                        token.TokenAssignments.Remove(unassigned);
                    }

                    // The recovery save has its own try block, so a second failure cannot replace
                    // the error message built from the first exception.
                    try
                    {
                        await _asyncTokenRepository.UpdateAsync(token);
                    }
                    catch (Exception)
                    {
                        // The original error is returned below.
                    }
                }

                // The exception's message is appended to the fixed text, so callers can see the
                // underlying cause.
                return new RemoveAllTokenAssignmentsFromTokenResult
                {
                    Success = false,
                    ErrorMessage = "An unexpected error occured whilst removing token assignments. " + e.Message
                };
            }
        }

        /// <summary>
        /// Builds a PIN by starting from each enabled character class's minimum count and spreading
        /// the remaining length randomly over the enabled classes. It then fills, joins and
        /// shuffles the characters, and finally replaces characters that exceed the repeat or
        /// sequence limits.
        /// </summary>
        public string GenerateRandomFidoPin(FidoTokenPolicy fidoTokenPolicy)
        {
            // Disabled classes contribute zero characters, whatever their configured minimum.
            int numerals = fidoTokenPolicy.PinGeneratorNumericalCharactersEnabled ? fidoTokenPolicy.PinGeneratorMinimumNumberOfNumericalCharacters : 0;
            int lowerCase = fidoTokenPolicy.PinGeneratorLowerCaseCharactersEnabled ? fidoTokenPolicy.PinGeneratorMinimumNumberOfLowerCaseCharacters : 0;
            int upperCase = fidoTokenPolicy.PinGeneratorUpperCaseCharactersEnabled ? fidoTokenPolicy.PinGeneratorMinimumNumberOfUpperCaseCharacters : 0;
            int special = fidoTokenPolicy.PinGeneratorSpecialChractersEnabled ? fidoTokenPolicy.PinGeneratorMinimumNumberOfSpecialChracters : 0;

            int maxSequentialCharacters = fidoTokenPolicy.PinGeneratorMaximumNumberOfSeqenetialCharacters;
            int maxRepeatingCharacters = fidoTokenPolicy.PinGeneratorMaximumNumberOfRepeatingCharacters;

            // Example: a minimum length of 8 with numerals enabled (minimum 2) and lower case
            // enabled (minimum 1) leaves 5 characters to distribute. If the minimums add up to
            // more than the minimum length, this value is negative, the loop adds nothing, and the
            // PIN length is the sum of the minimums.
            var numberOfIterations = fidoTokenPolicy.PinGeneratorMinimumPinLength -
                                     (numerals + lowerCase + special + upperCase);

            // Holds the codes of the enabled classes, which the switch below maps back: 0 is
            // numerals, 1 lower case, 2 upper case and 3 special characters.
            var list = new List<int>();

            if (fidoTokenPolicy.PinGeneratorNumericalCharactersEnabled)
            {
                list.Add(0);
            }

            if (fidoTokenPolicy.PinGeneratorLowerCaseCharactersEnabled)
            {
                list.Add(1);
            }

            if (fidoTokenPolicy.PinGeneratorUpperCaseCharactersEnabled)
            {
                list.Add(2);
            }

            if (fidoTokenPolicy.PinGeneratorSpecialChractersEnabled)
            {
                list.Add(3);
            }

            // If no class is enabled and this count is positive, GetInt32(0, 0) throws, because
            // its upper bound must be greater than its lower bound.
            for (var i = 0; i < numberOfIterations; i++)
            {
                // Each extra character picks an enabled class with equal probability, independent
                // of the class minimums.
                var type = RandomNumberGenerator.GetInt32(0, list.Count);

                switch (list[type])
                {
                    case 0:
                        numerals++;
                        break;
                    case 1:
                        lowerCase++;
                        break;
                    case 2:
                        upperCase++;
                        break;
                    case 3:
                        special++;
                        break;
                    default:
                        continue;
                }
            }

            var numberComponent = new char[numerals];
            for (int i = 0; i < numerals; i++)
            {
                numberComponent[i] = RandomNumeral();
            }

            var lowercaseComponent = new char[lowerCase];
            for (int i = 0; i < lowerCase; i++)
            {
                lowercaseComponent[i] = RandomLowerCase();
            }

            var uppercaseComponent = new char[upperCase];
            for (int i = 0; i < upperCase; i++)
            {
                uppercaseComponent[i] = RandomUpperCase();
            }

            var specialComponent = new char[special];
            for (int i = 0; i < special; i++)
            {
                specialComponent[i] = RandomSpecial();
            }

            var s1 = new string(numberComponent);
            var s2 = new string(lowercaseComponent);
            var s3 = new string(uppercaseComponent);
            var s4 = new string(specialComponent);

            // The concatenation groups the characters by class, for example all digits first.
            // Shuffle is therefore called on arr before the run checks read it.
            var arr = (s1 + s2 + s3 + s4).ToCharArray();
            Shuffle(arr);

            // These count how many times the current run has continued beyond its first character.
            // They carry over from one position to the next and reset when a run breaks.
            var numberOfRepeatingCharacters = 0;
            var numberOfSequentialCharacters = 0;

            // Starts at index 1 because every check compares a character with the one before it.
            for (int i = 1; i < arr.Length; i++)
            {
                var replaced = false;

                // After a replacement, the same position is checked again against both rules. This
                // repeats until a pass makes no replacement.
                do
                {
                    replaced = false;

                    if ((arr[i] == arr[i - 1]))
                    {
                        if (fidoTokenPolicy.PinGeneratorRepeatingCharacterLimitEnabled)
                        {
                            // With a maximum of 2, "aa" is allowed and the count becomes 1. A
                            // third "a" finds 1 + 1 not below 2 and is replaced, so runs are
                            // capped at two identical characters.
                            if ((numberOfRepeatingCharacters + 1) < maxRepeatingCharacters)
                            {
                                numberOfRepeatingCharacters++;
                            }
                            else
                            {
                                arr[i] = RandomReplacementChar(arr[i]);
                                replaced = true;
                            }
                        }
                    }
                    else
                    {
                        // The repeat count resets whether or not the limit is enabled. That way it
                        // always measures the current run only.
                        numberOfRepeatingCharacters = 0;
                    }

                    // A sequence means adjacent character codes that differ by one in either
                    // direction, such as "ab" or "43". Both directions share one counter, so "aba"
                    // counts as a two-step sequence.
                    if ((arr[i] == (arr[i - 1] + 1) || (arr[i] == (arr[i - 1] - 1))))
                    {
                        if (fidoTokenPolicy.PinGeneratorSeqenetialCharacterLimitEnabled)
                        {
                            // With a maximum of 3, "abc" is allowed, and a following "d" is
                            // replaced and rechecked.
                            if ((numberOfSequentialCharacters + 1) < maxSequentialCharacters)
                            {
                                numberOfSequentialCharacters++;
                            }
                            else
                            {
                                arr[i] = RandomReplacementChar(arr[i]);
                                replaced = true;
                            }
                        }
                    }
                    else
                    {
                        numberOfSequentialCharacters = 0;
                    }
                } while (replaced);
            }

            return new string(arr);
        }

        /// <summary>
        /// Resolves every bulk request to an Azure user, token, token batch and OATH token record,
        /// and records a failed result for each request that cannot be resolved or is not
        /// permitted. It then resyncs the remaining requests in one call. It returns nothing; the
        /// final report is delivered through a finished OnTaskProgress event.
        /// </summary>
        public async Task AzureBulkTotpTokenSync(AzureAdBulkTokenResyncRequest resyncRequest)
        {
            OnTaskProgress.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Bulk Resync started" });
            var identitySource =
                await _asyncIdentitySourceRepository.GetByIdAsync(resyncRequest.IdentitySourceId);

            // A source that is not an AzureAdIdentitySource throws here, before any per-request
            // work or error reporting.
            var azureIdentitySource = (AzureAdIdentitySource)identitySource;

            var tokenProducts = await _asyncTokenProductRepository.ListAllAsync();

            var result = new BulkTokensActionResult
            {
                TokenIdentifierType = resyncRequest.TokenIdentifierType,
                NumberOfRequestsProcessed = resyncRequest.BulkTokenRequests.Count
            };

            var tokenBatches = new List<TokenBatch>();

            // All users are fetched in one call for the distinct UPNs. At this point
            // FailedBulkTokenActionResults is still empty, so the filter keeps every request.
            var azureUsersMap = await _azureADService.GetUsersFromAzureAD(azureIdentitySource,
                resyncRequest.BulkTokenRequests.Where(y => !result.FailedBulkTokenActionResults.Any(z => z.RequestId == y.RequestId)).Select(x => x.Upn).Distinct().ToList());

            if (resyncRequest.TokenIdentifierType == TokenIdentifierType.SerialNumber)
            {
                foreach (var request in resyncRequest.BulkTokenRequests)
                {
                    // Products are matched on manufacturer, product and model code, ignoring case,
                    // with the request values trimmed. SingleOrDefault throws if more than one
                    // product matches, and this loop is outside any try, so the whole method then
                    // fails.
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
                            SerialNumber = request.SerialNumber
                        };

                        result.FailedBulkTokenActionResults.Add(failedResult);
                    }
                    else
                    {
                        // The resolved id is stored on the request so that the serial-number token
                        // lookup below can filter by product.
                        request.TokenProductId = tokenProduct.TokenProductId;
                    }
                }
            }

            // Requests already failed in the product stage are excluded. The same RequestId filter
            // is applied again before the resync.
            foreach (var request in resyncRequest.BulkTokenRequests.Where(x =>
                         !result.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId)))
            {
                try
                {
                    var user = azureUsersMap[request.Upn];

                    // A UPN that the Azure lookup returned as null is recorded as a failure, and
                    // the request goes no further.
                    if (user == null)
                    {
                        var failedResult = new BulkTokenActionResult
                        {
                            Error = "User not found in Azure",
                            Upn = request.Upn,
                            ManufacturerCode = request.ManufacturerCode,
                            ModelCode = request.ModelCode,
                            ProductCode = request.ProductCode,
                            RequestId = request.RequestId,
                            SerialNumber = request.SerialNumber
                        };

                        result.FailedBulkTokenActionResults.Add(failedResult);
                        continue;
                    }

                    request.UUID = user.Id;
                    
                    try
                    {
                        // The user must be operable with the "SYNT" permission. The token itself
                        // is checked against the same permission once it has been loaded.
                        if (!await PermissionsHelper.CanUserOperateResource(resyncRequest.PermissionsClaimValue, azureUsersMap[request.Upn], "SYNT"))
                        {
                            result.FailedBulkTokenActionResults.Add(new BulkTokenActionResult
                            {
                                Error = "You are not authorized to sync this user's Token",
                                Upn = request.Upn,
                                ManufacturerCode = request.ManufacturerCode,
                                ModelCode = request.ModelCode,
                                ProductCode = request.ProductCode,
                                RequestId = request.RequestId,
                                SerialNumber = request.SerialNumber
                            });
                            continue;
                        }

                        Token token = null;
                        switch (resyncRequest.TokenIdentifierType)
                        {
                            case TokenIdentifierType.SerialNumber:
                                // A lookup that throws InvalidOperationException is reported as
                                // "Token not found" by the inner catch. Other exceptions fall
                                // through to the outer catch.
                                token = await _asyncTokenRepository.SingleAsync(new TokenFilterSpecification(
                                    resyncRequest.OrgId, request.SerialNumber, request.TokenProductId));
                                break;
                            case TokenIdentifierType.AssetNumber:
                                token = await _asyncTokenRepository.SingleAsync(
                                    new TokenByOrgIdAndAssetNumberSpecification(resyncRequest.OrgId,
                                        request.AssetNumber));
                                // The asset-number path finds the product through the token. A
                                // non-OATH token raises an ArgumentException, which the outer
                                // catch reports with its generic error text.
                                var tokenProduct2 = tokenProducts.Single(x => x.TokenProductId == token.TokenProductId);
                                if (tokenProduct2.TokenProductType != TokenProductType.OathOtpToken)
                                {
                                    throw new ArgumentException("Token found is not an OATH token");
                                }

                                request.TokenProductId = tokenProduct2.TokenProductId;
                                break;
                            default:
                                throw new ArgumentException("Unknown token identifier type");
                        }

                        if (!await PermissionsHelper.CanUserOperateResource(resyncRequest.PermissionsClaimValue, token, "SYNT"))
                        {
                            result.FailedBulkTokenActionResults.Add(new BulkTokenActionResult
                            {
                                Error = "You are not authorized to sync tokens from this token store",
                                Upn = request.Upn,
                                ManufacturerCode = request.ManufacturerCode,
                                ModelCode = request.ModelCode,
                                ProductCode = request.ProductCode,
                                RequestId = request.RequestId,
                                SerialNumber = request.SerialNumber
                            });
                            continue;
                        }

                        // Token serial numbers must parse as a long for the batch range test. A
                        // FormatException ends up in the outer catch.
                        var parsedSerial = long.Parse(token.SerialNumber);

                        // Batches already loaded are reused when their product matches and their
                        // serial range contains this serial. For example, a batch covering 1000 to
                        // 1999 serves serial 1500 without another repository call.
                        var tokenBatch = tokenBatches.FirstOrDefault(x =>
                            x.TokenProductId == token.TokenProductId && x.StartSerialNumber <= parsedSerial &&
                            x.EndSerialNumber >= parsedSerial);

                        if (tokenBatch == null)
                        {
                            tokenBatch = await _asyncTokenBatchRepository.FirstOrDefaultAsync(
                                new TokenBatchByTokenProductIdSAndSerialNumberSpecification(token.TokenProductId,
                                    parsedSerial));
                        }

                        if (tokenBatch == null)
                        {
                            result.FailedBulkTokenActionResults.Add(new BulkTokenActionResult
                            {
                                Error = "Token batch information not found",
                                Upn = request.Upn,
                                ManufacturerCode = request.ManufacturerCode,
                                ModelCode = request.ModelCode,
                                ProductCode = request.ProductCode,
                                RequestId = request.RequestId,
                                SerialNumber = request.SerialNumber
                            });
                            continue;
                        }

                        tokenBatches.Add(tokenBatch);
                        request.TokenBatch = tokenBatch;

                        // The OATH token record gets its product attached, because the resync call
                        // receives the requests with this data on them.
                        request.OathOtpToken = await _oathTokenRepository.GetOathOtpToken(token.TokenId);
                        request.OathOtpToken.TokenProduct =
                            tokenProducts.Single(x => x.TokenProductId == token.TokenProductId);
                    }
                    catch (InvalidOperationException)
                    {
                        var failedResult = new BulkTokenActionResult
                        {
                            Error = "Token not found",
                            Upn = request.Upn,
                            ManufacturerCode = request.ManufacturerCode,
                            ModelCode = request.ModelCode,
                            ProductCode = request.ProductCode,
                            RequestId = request.RequestId,
                            SerialNumber = request.SerialNumber
                        };
                        result.FailedBulkTokenActionResults.Add(failedResult);
                    }
                }
                catch (Exception e)
                {
                    // Any other exception, including a missing UPN in the user map or a serial
                    // that cannot be parsed, is recorded with this generic message.
                    var failedResult = new BulkTokenActionResult
                    {
                        Error = "Unexpected error occured before deactivation",
                        Upn = request.Upn,
                        ManufacturerCode = request.ManufacturerCode,
                        ModelCode = request.ModelCode,
                        ProductCode = request.ProductCode,
                        RequestId = request.RequestId,
                        SerialNumber = request.SerialNumber
                    };

                    result.FailedBulkTokenActionResults.Add(failedResult);
                }
            }

            // Progress events raised by the Azure token service are re-raised as this service's
            // events, so listeners see the resync's progress.
            _azureADTokenService.OnTaskProgress += (o, e) => { OnTaskProgress.Invoke(this, e); };

            // Only requests without a recorded failure are sent. Each request carries the UUID,
            // batch and OATH token set on it above.
            var syncResult = await _azureADTokenService.ResyncTokens(azureIdentitySource,
                resyncRequest.BulkTokenRequests.Where(x =>
                    !result.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId)).ToList(),
                resyncRequest.UserIdMakingRequest, resyncRequest.AzureKeyVaultId);

            // Sync results with a non-null Error are merged into the same failure list as the
            // earlier validation failures.
            result.FailedBulkTokenActionResults.AddRange(syncResult.Where(x => x.Error != null));
            result.NumberOfRequestWarnings = result.BulkTokenActionResultWarnings.Count;
            result.NumberOfFailedRequests = result.FailedBulkTokenActionResults.Count;
            // Example: 10 requests, 2 failed during lookup and 1 error returned by the resync give
            // 3 failures and 7 successes.
            result.NumberOfSuccessfulRequests = result.NumberOfRequestsProcessed - result.NumberOfFailedRequests;

            OnTaskProgress.Invoke(this, new ProgressEventArgs
            {
                Finished = true,
                Message = "Bulk Resync complete",
                TaskReport = result
            });
        }

        /// <summary>
        /// Resolves the target user in the identity source, checks permissions and serial
        /// uniqueness, imports the RFID token, and stores an activated assignment. It can
        /// optionally email the PIN. Every failure is signalled by throwing, not by a result
        /// object.
        /// </summary>
        public async Task RegisterRfidToken(RfidTokenRegistrationRequest request)
        {
            var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(request.IdentitySourceId);

            if (identitySource == null)
            {
                throw new ArgumentException("Identity source does not exist");
            }

            // Any of the source-specific users fits here, because the code only uses it for
            // permission checks and to read GetAuthObjectId.
            ApplicationCore.Interfaces.IObjectAuthPropertyCheck user;
            string upn;

            switch (identitySource)
            {
                case AzureAdIdentitySource azure:
                    var azureUser = await _azureADService.GetUserFromAzureAD(azure, request.Upn);
                    user = azureUser;
                    upn = azureUser?.Upn;
                    break;
                case LocalIdentitySource:
                    // Local identity sources need request.UserId. Reading .Value on a null
                    // nullable int throws InvalidOperationException.
                    var ramUser = await _asyncUserRepository.GetByIdAsync(request.UserId!.Value);
                    user = ramUser;
                    upn = ramUser?.UserName;
                    break;
                case OktaIdentitySource okta:
                    var oktaUser = await _oktaService.GetOktaUser(okta, request.Uuid);
                    user = oktaUser;
                    upn = oktaUser?.Profile.Login;
                    break;
                case SalesForceIdentitySource salesForce:
                    var salesForceUser = await _salesForceService.GetSalesForceUser(salesForce, request.Uuid);
                    user = salesForceUser;
                    upn = salesForceUser?.Username;
                    break;
                default:
                    throw new NotImplementedException();
            }

            // This message is the same for every source type, not only Azure.
            if (user == null)
            {
                throw new ArgumentException("User not found in Azure");
            }

            if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, user, "ASN"))
            {
                throw new AuthorizationException("You are not authorized to assign Tokens to this user");
            }

            // The serial number must not already exist in the organisation's inventory. Existing
            // tokens are meant to be assigned instead of registered again.
            if (await _asyncTokenRepository.AnyAsync(
                    new TokenByOrgIdAndSerialNumberSpecification(identitySource.OrgId, request.SerialNumber)))
            {
                throw new ArgumentException(
                    "This token has already been added to the token inventory. Please assign the token to the user");
            }

            var rfidToken = await _tokenImportService.ImportRfidToken(new RfidTokenImportRequest(ServiceType.AdminConsole, request.NameOfUserMakingRequest)
            {
                OrgId = identitySource.OrgId,
                RequestId = request.RequestId,
                SerialNumber = request.SerialNumber,
                TokenStoreId = request.TokenStoreId,
                Uid = request.Uid,
                TokenProductId = request.TokenProductId,
                PermissionsClaimValue = request.PermissionsClaimValue
            });
            
            // This check runs after ImportRfidToken has returned. A failure here therefore throws
            // after the import call has completed.
            if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, rfidToken, "ASN"))
            {
                throw new AuthorizationException("You are not authorized to allocate Tokens from this Token Store");
            }

            var tokenAssignment = new TokenAssignment
            {
                TokenId = rfidToken.TokenId,
                IdentitySourceId = identitySource.IdentitySourceId,
                IdentitySourceUserUuid = user.GetAuthObjectId(),
                Activated = true,
                OrgId = identitySource.OrgId,
                TokenProductType = TokenProductType.RfidToken,
                AlternativeAssignmentProcess = false
            };

            // A blank or whitespace PIN leaves the PIN fields unset. The compliance check below
            // still runs on the assignment either way.
            if (!string.IsNullOrWhiteSpace(request.Pin))
            {
                tokenAssignment.Pin = request.Pin;
                tokenAssignment.PinSetDate = DateTime.UtcNow;
                tokenAssignment.PinChangeAtNextLogin = request.PinChangeAtNextLogin;
            }

            var pinPolicyComplianceResult = await _tokenPinService.CheckPinPolicyCompliance(tokenAssignment);

            if (!pinPolicyComplianceResult.Compliant)
            {
                throw new ArgumentException("PIN provided does not comply with policy. " + pinPolicyComplianceResult.ErrorMessage);
            }

            // The assignment is saved only after the PIN has passed the policy check.
            await _asyncTokenAssignmentRepository.AddAsync(tokenAssignment);

            // The email is sent after the assignment has been saved. An exception while building
            // or sending it therefore propagates with the assignment already stored.
            if (request.EmailPin)
            {
                var email = new EmailMessage();
                // The greeting uses the text of EmailName before the first space. Each inserted
                // value is HTML-encoded before being placed in the markup.
                email.Content = $"<!DOCTYPE html><html><p>Dear {System.Net.WebUtility.HtmlEncode(request.EmailName.Split(" ")[0])}," +
                                $"</p>" +
                                $"<p>An RFID Token has been assigned to your account ({System.Net.WebUtility.HtmlEncode(upn)}). Please find your PIN below</p>" +
                                $"<p>PIN: {System.Net.WebUtility.HtmlEncode(request.Pin)}</p>";
                email.Subject = "SafeID Token Service - RFID PIN";
                email.ToAddresses.Add(new EmailAddress
                {
                    Address = request.Email,
                    Name = request.EmailName
                });

                await _emailService.Send(email, identitySource.OrgId);
            }
        }

        /// <summary>
        /// Imports the RFID token and stores an assignment for the given user without looking up
        /// the user, checking permissions, checking the PIN policy or checking for a duplicate
        /// serial. PinSetDate is set even when pin is null.
        /// </summary>
        public async Task<TokenAssignment> RegisterRfidTokenNoPermissionsCheck(int orgId, int identitySourceId,
            string userUuid, int tokenProductId, string serialNumber, string uid, string pin, bool activated)
        {
            var token = await _tokenImportService.ImportRfidTokenNoPermissionsCheck(orgId, tokenProductId, serialNumber, uid);
            
            var tokenAssignment = new TokenAssignment
            {
                TokenId = token.TokenId,
                IdentitySourceId = identitySourceId,
                IdentitySourceUserUuid = userUuid,
                Activated = activated,
                OrgId = orgId,
                TokenProductType = TokenProductType.RfidToken,
                AlternativeAssignmentProcess = false,
                Pin = pin,
                PinSetDate = DateTime.UtcNow
            };

            // Returns whatever AddAsync returns for the new assignment.
            return await _asyncTokenAssignmentRepository.AddAsync(tokenAssignment);
        }
    }
}
