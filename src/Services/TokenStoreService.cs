/*
 * Deletes token stores and moves tokens between them, each time checking the caller's permissions
 * claim against the store through PermissionsHelper. Deletion throws on any refusal. A move
 * instead records a line result for each failed serial number and for every range, and returns an
 * overall error flag. Tokens are reassigned to the destination store only when every line is valid
 * and found, so a single bad line leaves all tokens where they were.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;

namespace ApplicationCore.Services
{
    public class TokenStoreService : ITokenStoreService
    {
        private readonly IAsyncRepository<Token> _asyncTokenRepository;
        private readonly IAsyncRepository<TokenStore> _asyncTokenStoreRepository;

        public TokenStoreService(
            IAsyncRepository<Token> asyncTokenRepository,
            IAsyncRepository<TokenStore> asyncTokenStoreRepository)
        {
            _asyncTokenRepository = asyncTokenRepository;
            _asyncTokenStoreRepository = asyncTokenStoreRepository;
        }
        
        /// <summary>
        /// The checks run in order: the store exists, the caller holds the delete permission, the
        /// store is not the default store, and no token still references it. Each failure throws,
        /// so nothing is deleted unless all of them pass.
        /// </summary>
        public async Task DeleteTokenStore(TokenStoreDeletionRequest request)
        {
            var tokenStore = await _asyncTokenStoreRepository.GetByIdAsync(request.TokenStoreId);

            if(tokenStore == null)
            {
                throw new ArgumentException("Token Store not found");
            }

            if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, tokenStore, "DE"))
            {
                throw new AuthorizationException("You are not authorized to delete this Token Store");
            }

            if (tokenStore.DefaultStore)
                throw new ArgumentException("The Root Token Store cannot be deleted");

            var tokenSearchSpecification = new TokenByTokenStoreIdSpecification(request.TokenStoreId);
            
            // Uses the same store specification that MoveTokens counts with, so a store can be
            // deleted only after its tokens have been moved elsewhere.
            if (await _asyncTokenRepository.CountAsync(tokenSearchSpecification) > 0)
                throw new ArgumentException("This Store cannot be deleted as it still contains tokens");

            await _asyncTokenStoreRepository.DeleteAsync(tokenStore);
        }
        
        public async Task<TokenStoreMoveTokensResult> MoveTokens(TokenStoreMoveTokensRequest request)
        {
            // This result is returned on every path; exceptions are recorded in its Error and
            // ErrorMessage rather than rethrown.
            var result = new TokenStoreMoveTokensResult();

            try
            {
                var tokensToMove = new List<Token>();

                string[] serialNumbers;

                // Lines are split on CRLF when any CRLF is present, otherwise on LF. If both kinds
                // occur, lines separated only by LF stay joined and fail to parse. A trailing
                // newline leaves an empty last entry, which fails to parse as a serial number and
                // so blocks the whole move.
                if (request.TokensSerialNumbersCsv.Contains("\r\n"))
                {
                    serialNumbers = request.TokensSerialNumbersCsv.Split("\r\n");
                }
                else 
                {
                    serialNumbers = request.TokensSerialNumbersCsv.Split("\n");
                }

                var sourceTokenStore = await _asyncTokenStoreRepository.GetByIdAsync(request.SourceTokenStoreId);

                // Moving requires the same operation code on both the source and the destination
                // store. A refusal throws and is reported through the AuthorizationException
                // handler with its own message.
                if(!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, sourceTokenStore, "MVT"))
                {
                    throw new AuthorizationException("You are not authorized to move tokens from this Token Store");
                }

                var destinationTokenStore = await _asyncTokenStoreRepository.GetByIdAsync(request.DestinationTokenStoreId);

                if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, destinationTokenStore, "MVT"))
                {
                    throw new AuthorizationException("You are not authorized to move tokens to this Token Store");
                }

                // Counted once before the loop and used as the upper limit for any single range.
                var sourceTokenCount = await _asyncTokenRepository.CountAsync(new TokenByTokenStoreIdSpecification(request.SourceTokenStoreId));

                foreach (var serialNumber in serialNumbers)
                {
                    var lineResult = new TokenStoreMoveTokensLineResult();
                    lineResult.SerialNumberOrRange = serialNumber;

                    // Serial number range provided (e.g. 1-3)
                    if (serialNumber.Contains("-"))
                    {
                        // For "1-3" the parts are "1" and "3". Text with a leading minus, such as
                        // "-5-2", splits into an empty first part and is reported as an invalid
                        // range.
                        long startOfRange, endOfRange;
                        var rangeParts = serialNumber.Split("-");

                        if (!long.TryParse(rangeParts[0], out startOfRange))
                        {
                            lineResult.ErrorMessage = "Invalid Serial Number in range";
                            result.TokenStoreMoveTokensLineResults.Add(lineResult);
                            continue;
                        }

                        if (!long.TryParse(rangeParts[1], out endOfRange))
                        {
                            lineResult.ErrorMessage = "Invalid Serial Number in range";
                            result.TokenStoreMoveTokensLineResults.Add(lineResult);
                            continue;
                        }

                        long rangeStartLongPos, rangeEndLongPos;
                        // Ranges may be written backwards, so "5-2" is treated as 2 through 5.
                        if (startOfRange > endOfRange)
                        {
                            rangeEndLongPos = startOfRange;
                            rangeStartLongPos = endOfRange;
                        }
                        else
                        {
                            rangeEndLongPos = endOfRange;
                            rangeStartLongPos = startOfRange;
                        }

                        // A range holding more serial numbers than the source store holds tokens cannot be moved in full
                        if (unchecked((ulong)(rangeEndLongPos - rangeStartLongPos)) >= (ulong)sourceTokenCount)
                        {
                            // The difference is one less than the number of serials in the range.
                            // With 3 tokens in the source store, "1-3" (difference 2) passes and
                            // "1-4" (difference 3) is rejected, and an empty source store rejects
                            // every range. This also bounds the number of per-serial lookups in
                            // the loop below.
                            lineResult.ErrorMessage = "Range exceeds the number of tokens in the source Token Store";
                            result.TokenStoreMoveTokensLineResults.Add(lineResult);
                            continue;
                        }

                        // Each serial in the range is looked up on its own in the source store for
                        // the requested token product. Found tokens are queued and missing ones
                        // are recorded, and the loop always covers the full range.
                        for (long i = rangeStartLongPos; i <= rangeEndLongPos; i++)
                        {
                            var rangeResult = new TokenStoreMoveTokensTokenResult();

                            var tokenSearchSpecification = new TokenBySerialNumberAndTokenProductIdAndTokenStoreIdSpecification(i.ToString(), request.TokenProductId, request.SourceTokenStoreId);
                            var token = await _asyncTokenRepository.SingleOrDefaultAsync(tokenSearchSpecification);

                            if (token == null)
                            {
                                rangeResult.ErrorMessage = "Token not found";
                                rangeResult.SerialNumber = i.ToString();
                            }
                            else
                            {
                                rangeResult.SerialNumber = i.ToString();

                                tokensToMove.Add(token);
                            }

                            lineResult.RangeTokenResults.Add(rangeResult);
                        }

                        // One missing serial marks the whole line as failed, which in turn stops
                        // the move.
                        if (lineResult.RangeTokenResults.Any(x => x.ErrorMessage != null))
                        {
                            lineResult.ErrorMessage = "An error has occured in one or more tokens in this range";
                        }

                        result.TokenStoreMoveTokensLineResults.Add(lineResult);
                    }
                    else
                    {
                        long result2;
                        // Parsing and then using result2.ToString() normalizes the text, so " 007"
                        // is looked up as "7". The lookup therefore matches only tokens whose
                        // stored serial has that plain numeric form.
                        if (!long.TryParse(serialNumber, out result2))
                        {
                            lineResult.ErrorMessage = "Invalid Serial Number";
                            result.TokenStoreMoveTokensLineResults.Add(lineResult);
                            continue;
                        }

                        var tokenSearchSpecification = new TokenBySerialNumberAndTokenProductIdAndTokenStoreIdSpecification(result2.ToString(), request.TokenProductId, request.SourceTokenStoreId);
                        var token = await _asyncTokenRepository.SingleOrDefaultAsync(tokenSearchSpecification);

                        if (token == null)
                        {
                            lineResult.ErrorMessage = "Token not found";
                            result.TokenStoreMoveTokensLineResults.Add(lineResult);
                            continue;
                        }

                        // A successful single serial adds no line result; only failed single
                        // serials and every range appear in TokenStoreMoveTokensLineResults.
                        tokensToMove.Add(token);
                    }
                }

                // Tokens are reassigned only if no line carries an error. A serial listed twice is
                // queued twice and simply updated twice to the same store.
                if (!result.TokenStoreMoveTokensLineResults.Any(x => x.ErrorMessage != null))
                {
                    foreach (var tokenToMove in tokensToMove)
                    {
                        tokenToMove.TokenStoreId = request.DestinationTokenStoreId;
                        await _asyncTokenRepository.UpdateAsync(tokenToMove);
                    }
                }
                else
                {
                    result.Error = true;
                    result.ErrorMessage = "An error with one or more tokens has prevented the token move operation";
                }
            }
            catch(AuthorizationException ex)
            {
                result.Error = true;
                result.ErrorMessage = ex.Message;
            }
            catch (Exception)
            {
                result.Error = true;
                // Any other exception is reported with a generic message, and its details are not
                // returned.
                result.ErrorMessage = "An unexpected error occurred";
            }

            return result;
        }
    }
}
