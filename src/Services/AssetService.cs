/*
 * Updates the asset number stored on tokens, either for one token per call or for a batch whose
 * progress is reported through events. Both paths follow the same steps. They look up the token,
 * check the caller's permission through PermissionsHelper, and reject an asset number already held
 * by a different token in the same organisation. They then store the new value, and blank input
 * clears it to null. The single path returns its outcome directly. The bulk path returns nothing
 * and raises OnTaskProgress as it works, ending with a finished event that carries the collected
 * TokenAssetNumberBulkUpdateResult. Failures from lookups and updates become result entries rather
 * than being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ApplicationCore.Authorization;
using ApplicationCore.EventArguments;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;

namespace ApplicationCore.Services
{
    public class AssetService : IAssetService
    {
        /// <summary>
        /// Used for every token lookup (by id, by organisation with asset number, or by serial
        /// number and product) and for passing the changed token to UpdateAsync.
        /// </summary>
        private readonly IAsyncRepository<Entities.Token> _asyncTokenRepository;
        /// <summary>
        /// Read only by the bulk path, which loads all token products once to turn each request's
        /// manufacturer, product and model codes into a product id.
        /// </summary>
        private readonly IAsyncRepository<Entities.TokenProduct> _asyncTokenProductRepository;
        
        /// <summary>
        /// Starts with an empty delegate so it can be raised without a null check when nobody has
        /// subscribed.
        /// </summary>
        public event EventHandler<ProgressEventArgs> OnTaskProgress = delegate { };

        public AssetService(IAsyncRepository<Entities.Token> asyncTokenRepository, IAsyncRepository<Entities.TokenProduct> asyncTokenProductRepository)
        {
            _asyncTokenRepository = asyncTokenRepository;
            _asyncTokenProductRepository = asyncTokenProductRepository;
        }
        
        /// <summary>
        /// The order of checks matters: the token must exist before permission can be tested
        /// against it, and the uniqueness check needs its OrgId. Any exception, including one from
        /// the repository, comes back as a failed result rather than propagating.
        /// </summary>
        public async Task<TokenAssetNumberUpdateResult> UpdateTokenAssetNumber(TokenAssetNumberUpdateRequest request)
        {
            try
            {
                var token = await _asyncTokenRepository.FirstOrDefaultAsync(new
                    TokenWithAssignmentsAndTokenProductByTokenIdSpecification(request.TokenId));
                
                if (token == null)
                {
                    return new TokenAssetNumberUpdateResult
                    {
                        Success = false,
                        ErrorMessage = "Token not found"
                    };
                }

                // The same permission code is checked for each token in the bulk path.
                if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, token, "UP"))
                {
                    return new TokenAssetNumberUpdateResult
                    {
                        Success = false,
                        ErrorMessage = "You are not authorized to update this token"
                    };
                }

                // if a non-blank asset number was supplied then check whether this is already present on a token
                // if this is the case then don't allow the update
                if (!string.IsNullOrWhiteSpace(request.AssetNumber))
                {
                    var tokenWithSameAssetNumber = await _asyncTokenRepository.FirstOrDefaultAsync(new
                        TokenByOrgIdAndAssetNumberSpecification(token.OrgId, request.AssetNumber));

                    // A match is ignored when it is this same token, so resubmitting a token's
                    // current asset number passes and the token is simply saved again.
                    if (tokenWithSameAssetNumber != null && token.TokenId != tokenWithSameAssetNumber.TokenId)
                    {
                        return new TokenAssetNumberUpdateResult
                        {
                            Success = false,
                            ErrorMessage =
                                $"A token with the serial number {tokenWithSameAssetNumber.SerialNumber} is already assigned asset number {request.AssetNumber}.<br>Please either remove this asset number from this token or use a different asset number"
                        };
                    }
                }

                // if the request.AssetNumber value was an empty string, then the value of token.AssetNumber should be null
                token.AssetNumber = !string.IsNullOrWhiteSpace(request.AssetNumber) ? request.AssetNumber : null;
                // Reached only after every check passes, and the token object is changed only on
                // the line above, so a rejected request never modifies it.
                await _asyncTokenRepository.UpdateAsync(token);

                return new TokenAssetNumberUpdateResult {Success = true};

            }
            catch (Exception e)
            {
                // The exception message is appended so the caller sees the underlying cause.
                return new TokenAssetNumberUpdateResult
                {
                    Success = false,
                    ErrorMessage = "An unexpected error occured whilst updating the token asset number. " + e.Message
                };
            }
        }

        /// <summary>
        /// Produces no return value; callers must subscribe to OnTaskProgress before calling to
        /// receive the final report. Duplicate requests are removed from the request collection
        /// itself before the main loop.
        /// </summary>
        public async Task BulkTokenAssetNumberUpdate(BulkTokenAssetNumberUpdateRequest bulkRequest)
        {
            OnTaskProgress(this, new ProgressEventArgs {Finished = false, Message = "Bulk Token Asset Number Update started"});

            var result = new TokenAssetNumberBulkUpdateResult();

            try
            {
                var requestsRequiringProcessing = bulkRequest.TokenAssetNumberUpdateRequests;
                // Captured before duplicates are removed, so progress messages count against the
                // original number of requests.
                var totalRequests = requestsRequiringProcessing.Count;
                
                // get a list of all duplicated AssetNumber in the requests
                var duplicatedAssetNumbers = requestsRequiringProcessing
                    .Where(x => !string.IsNullOrWhiteSpace(x.AssetNumber))
                    .GroupBy(x => x.AssetNumber)
                    .Where(x => x.Count() > 1)
                    .Select(x => x.Key);
                
                // remove all requests with duplicated asset numbers from the requests list and add an error result for each one
                foreach (var duplicate in requestsRequiringProcessing.Where(x => duplicatedAssetNumbers.Contains(x.AssetNumber)).ToList())
                {
                    // Every request sharing a non-blank asset number is rejected, not only the
                    // extra ones. For A1, A1, B2, both A1 requests get this error and only B2 goes
                    // on. Blank numbers are left out of the grouping, so any number of requests
                    // may clear asset numbers. Grouping uses default string equality, so A1 and a1
                    // are not duplicates.
                    result.TokenAssetNumberUpdateResults.Add(new TokenAssetNumberUpdateResult
                    {
                        ErrorMessage = "Duplicate asset number " + duplicate.AssetNumber,
                        Success = false,
                        SerialNumber = duplicate.SerialNumber,
                        NewAssetNumber = duplicate.AssetNumber,
                        ManufacturerCode = duplicate.ManufacturerCode,
                        ProductCode = duplicate.ProductCode,
                        ModelCode = duplicate.ModelCode
                    });
                    // Duplicates count as processed and as errors, so TotalProcessed can reach the
                    // original request count. With 5 requests of which 2 are duplicates, the first
                    // progress message reads 3 of 5.
                    result.TotalProcessed++;
                    result.TotalErrors++;
                    // Removing here does not disturb the loop, because the matching requests were
                    // copied with ToList before it began; the duplicate query is evaluated during
                    // that copy.
                    requestsRequiringProcessing.Remove(duplicate);
                }
                
                // Loaded once for the whole batch and matched in memory, instead of querying
                // products for each request.
                var tokenProducts = await _asyncTokenProductRepository.ListAllAsync();
                
                foreach (var tokenAssetNumberChangeRequest in requestsRequiringProcessing)
                {
                    // Counted before any check, so each request entering this loop adds one to
                    // TotalProcessed and then one to either TotalUpdated or TotalErrors.
                    result.TotalProcessed++;

                    // Each request has its own try, so an exception for one token is recorded and
                    // the loop moves on to the next.
                    try
                    {
                        // All three codes must match; if several products match, the first in the
                        // loaded list is used.
                        var tokenProduct = tokenProducts.FirstOrDefault(x =>
                            x.ManufacturerCode == tokenAssetNumberChangeRequest.ManufacturerCode &&
                            x.ProductCode == tokenAssetNumberChangeRequest.ProductCode &&
                            x.ModelCode == tokenAssetNumberChangeRequest.ModelCode);
                        
                        if (tokenProduct == null)
                        {
                            result.TokenAssetNumberUpdateResults.Add(new TokenAssetNumberUpdateResult
                            {
                                ErrorMessage =
                                    $"Product not found for token {tokenAssetNumberChangeRequest.SerialNumber} with Manufacturer code {tokenAssetNumberChangeRequest.ManufacturerCode}, Product code {tokenAssetNumberChangeRequest.ProductCode} and model code {tokenAssetNumberChangeRequest.ModelCode}",
                                Success = false,
                                SerialNumber = tokenAssetNumberChangeRequest.SerialNumber,
                                NewAssetNumber = tokenAssetNumberChangeRequest.AssetNumber,
                                ManufacturerCode = tokenAssetNumberChangeRequest.ManufacturerCode,
                                ProductCode = tokenAssetNumberChangeRequest.ProductCode,
                                ModelCode = tokenAssetNumberChangeRequest.ModelCode
                            });
                            result.TotalErrors++;
                            continue;
                        }
                        
                        // Tokens are found by serial number within both the resolved product and
                        // the organisation named on the bulk request, not the organisation of any
                        // earlier token.
                        var filterSpecification = new TokenFilterSpecification(bulkRequest.OrgId, tokenAssetNumberChangeRequest.SerialNumber, tokenProduct.TokenProductId);
                        var token = await _asyncTokenRepository.FirstOrDefaultAsync(filterSpecification);

                        if (token == null)
                        {
                            result.TokenAssetNumberUpdateResults.Add(new TokenAssetNumberUpdateResult
                            {
                                ErrorMessage = "Token " + tokenAssetNumberChangeRequest.SerialNumber + " not found",
                                Success = false,
                                SerialNumber = tokenAssetNumberChangeRequest.SerialNumber,
                                NewAssetNumber = tokenAssetNumberChangeRequest.AssetNumber,
                                ManufacturerCode = tokenAssetNumberChangeRequest.ManufacturerCode,
                                ProductCode = tokenAssetNumberChangeRequest.ProductCode,
                                ModelCode = tokenAssetNumberChangeRequest.ModelCode
                            });
                            result.TotalErrors++;
                            continue;
                        }

                        // Permission is checked per token, so one batch can update some tokens and
                        // reject others.
                        if (!await PermissionsHelper.CanUserOperateResource(bulkRequest.PermissionsClaimValue, token,
                                "UP"))
                        {
                            result.TokenAssetNumberUpdateResults.Add(new TokenAssetNumberUpdateResult
                            {
                                ErrorMessage =
                                    "You do not have permission to update token " +
                                    tokenAssetNumberChangeRequest.SerialNumber,
                                Success = false,
                                SerialNumber = tokenAssetNumberChangeRequest.SerialNumber,
                                NewAssetNumber = tokenAssetNumberChangeRequest.AssetNumber,
                                ManufacturerCode = tokenAssetNumberChangeRequest.ManufacturerCode,
                                ProductCode = tokenAssetNumberChangeRequest.ProductCode,
                                ModelCode = tokenAssetNumberChangeRequest.ModelCode
                            });
                            result.TotalErrors++;
                            continue;
                        }

                        // if a non-blank asset number value was supplied in the request then check whether this asset number is already present in this organization
                        if (!string.IsNullOrWhiteSpace(tokenAssetNumberChangeRequest.AssetNumber))
                        {
                            var tokenWithSameAssetNumber = await _asyncTokenRepository.FirstOrDefaultAsync(new
                                TokenByOrgIdAndAssetNumberSpecification(token.OrgId,
                                    tokenAssetNumberChangeRequest.AssetNumber));

                            // As in the single update, the token's own current asset number does
                            // not count as a clash.
                            if (tokenWithSameAssetNumber != null && token.TokenId != tokenWithSameAssetNumber.TokenId)
                            {
                                result.TokenAssetNumberUpdateResults.Add(new TokenAssetNumberUpdateResult
                                {
                                    ErrorMessage =
                                        $"A token with the serial number {tokenWithSameAssetNumber.SerialNumber} is already assigned asset number {tokenAssetNumberChangeRequest.AssetNumber}. Please either remove this asset number from this token or use a different asset number",
                                    Success = false,
                                    SerialNumber = tokenAssetNumberChangeRequest.SerialNumber,
                                    NewAssetNumber = tokenAssetNumberChangeRequest.AssetNumber,
                                    ManufacturerCode = tokenAssetNumberChangeRequest.ManufacturerCode,
                                    ProductCode = tokenAssetNumberChangeRequest.ProductCode,
                                    ModelCode = tokenAssetNumberChangeRequest.ModelCode
                                });
                                result.TotalErrors++;
                                continue;
                            }
                        }

                        // if the tokenAssetNumberChangeRequest.AssetNumber value was an empty string, then the value of token.AssetNumber should be null
                        token.AssetNumber = !string.IsNullOrWhiteSpace(tokenAssetNumberChangeRequest.AssetNumber)
                            ? tokenAssetNumberChangeRequest.AssetNumber
                            : null;
                        // Each token goes to UpdateAsync as soon as it passes its checks; nothing
                        // in this method reverts earlier updates when a later request fails.
                        await _asyncTokenRepository.UpdateAsync(token);

                        result.TotalUpdated++;
                    }
                    catch (Exception e)
                    {
                        // Records the exception text against this request's details and lets the
                        // loop continue.
                        result.TokenAssetNumberUpdateResults.Add(new TokenAssetNumberUpdateResult
                        {
                            ErrorMessage = "An unexpected error occured whilst trying to process token " +
                                           tokenAssetNumberChangeRequest.SerialNumber + ". Error: " + e.Message,
                            Success = false,
                            SerialNumber = tokenAssetNumberChangeRequest.SerialNumber,
                            NewAssetNumber = tokenAssetNumberChangeRequest.AssetNumber,
                            ManufacturerCode = tokenAssetNumberChangeRequest.ManufacturerCode,
                            ProductCode = tokenAssetNumberChangeRequest.ProductCode,
                            ModelCode = tokenAssetNumberChangeRequest.ModelCode
                        });
                        result.TotalErrors++;
                    }

                    // Raised after each request in this loop whatever its outcome, but not for the
                    // duplicates handled earlier.
                    OnTaskProgress(this,
                        new ProgressEventArgs
                        {
                            Finished = false,
                            Message =
                                $"{result.TotalProcessed} of {totalRequests} tokens processed"
                        });
                }
            }
            catch (Exception e)
            {
                // Reached for failures outside the per-request handling, such as a missing request
                // list or an error loading token products; results gathered up to that point are
                // still reported.
                result.GeneralError = true;
                result.GeneralErrorMessage =
                    "An error occured whilst processing the bulk asset number update. Error: " + e.Message;
            }

            // Raised once at the end whether or not the outer catch ran. The message is
            // GeneralErrorMessage when it did, and the report is attached in both cases.
            OnTaskProgress(this,
                new ProgressEventArgs
                {
                    Finished = true, Message = !result.GeneralError ? "Bulk Token Asset Number Update complete" : result.GeneralErrorMessage,
                    TaskReport = result
                });
        }

    }
}
