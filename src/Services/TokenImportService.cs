/*
 * Imports authentication tokens into an organisation's token stores, either in bulk from a request
 * of many serial numbers or one at a time. The bulk path first checks licences, the destination
 * store, the caller's permission and the default token condition. It then marks every request
 * whose serial appears more than once as failed and picks one loop by the product's
 * TokenProductType. Each loop handles requests one by one and turns any exception into a failed
 * entry, so one bad row does not stop the rest. The result is returned only through the
 * OnTaskProgress event. The single-token methods create RFID or device-fingerprint tokens
 * directly, and the static helpers parse hex secrets and compare stored secrets with incoming
 * ones.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.EventArguments;
using ApplicationCore.Helpers;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;

namespace ApplicationCore.Services
{
    /// <summary>
    /// Keeps no per-import state besides the injected repositories, so each call works only from
    /// its arguments and what the repositories return. ImportTokens does not return its report;
    /// callers must subscribe to OnTaskProgress before calling it.
    /// </summary>
    public class TokenImportService : ITokenImportService
    {
        /// <summary>
        /// Used to create, read back and update OATH tokens with their secret and counter. Generic
        /// lookups by serial or asset number go through _asyncTokenRepository instead.
        /// </summary>
        private readonly IOathTokenRepository _oathTokenRepository;
        private readonly IAsyncRepository<TokenProduct> _asyncTokenProductRepository;
        private readonly IAsyncRepository<Token> _asyncTokenRepository;
        private readonly IAsyncRepository<TokenStore> _asyncTokenStoreRepository;
        /// <summary>
        /// Asked for licence headroom before any token is created. The bulk path and
        /// ImportRfidToken call it; the two NoPermissionsCheck methods do not.
        /// </summary>
        private readonly ILicenseService _licenseService;
        private readonly IAsyncRepository<TokenCondition> _asyncTokenConditionRepository;
        /// <summary>
        /// This and the next two repositories are used where type-specific data must be written or
        /// read: the RFID UID, the fingerprint secret and the grid card cells. FIDO tokens have no
        /// such data and are saved through _asyncTokenRepository.
        /// </summary>
        private readonly IRfidTokenRepository _rfidTokenRepository;
        private readonly IDeviceFingerprintTokenRepository _deviceFingerprintTokenRepository;
        private readonly IGridCardTokenRepository _gridCardTokenRepository;

        /// <summary>
        /// Starts with an empty handler, so Invoke never meets a null delegate even when no one has
        /// subscribed. Subscribers receive two events per successful bulk run: a start event, and
        /// an end event that carries the BulkTokenImportResult in TaskReport.
        /// </summary>
        public event EventHandler<ProgressEventArgs> OnTaskProgress = (a,b) => { };

        /// <summary>
        /// Only stores the injected dependencies. No argument is checked here, so a missing
        /// dependency shows up later as a failure at first use.
        /// </summary>
        public TokenImportService(IOathTokenRepository oathTokenRepository, IAsyncRepository<TokenProduct> asyncTokenProductRepository, IAsyncRepository<Token> asyncTokenRepository, IAsyncRepository<TokenStore> asyncTokenStoreRepository, ILicenseService licenseService, IAsyncRepository<TokenCondition> asyncTokenConditionRepository, IRfidTokenRepository rfidTokenRepository, IDeviceFingerprintTokenRepository deviceFingerprintTokenRepository, IGridCardTokenRepository gridCardTokenRepository)
        {
            _oathTokenRepository = oathTokenRepository;
            _asyncTokenProductRepository = asyncTokenProductRepository;
            _asyncTokenRepository = asyncTokenRepository;
            _asyncTokenStoreRepository = asyncTokenStoreRepository;
            _licenseService = licenseService;
            _asyncTokenConditionRepository = asyncTokenConditionRepository;
            _rfidTokenRepository = rfidTokenRepository;
            _deviceFingerprintTokenRepository = deviceFingerprintTokenRepository;
            _gridCardTokenRepository = gridCardTokenRepository;
        }

        /// <summary>
        /// Any exception thrown before the switch, or from its default branch, reaches the caller,
        /// and the closing progress event is then never raised. Once the loops run, per-request
        /// problems are only recorded in the result.
        /// </summary>
        public async Task ImportTokens(BulkTokenImportRequest importRequest)
        {

            //publish the initial progress task
            OnTaskProgress.Invoke(this, new ProgressEventArgs{Finished = false, Message = "Token import started"});
            
            //Check if the organisation has enough licenses to import a certain amount of tokens
            if (!await _licenseService.CanOrganisationImportTokens(importRequest.OrgId, importRequest.TokenImportRequests.Count, importRequest.UseDbValueForCacMachineId))
            {
                // The count passed to the licence check includes requests that will later be
                // rejected as duplicates or conflicts. For example, 10 rows with two repeated
                // serials are still checked as 10.
                throw new ArgumentException("Your organisation does not have enough licenses to import the requested amount of tokens");
            }

            //Check if the token store exists in the db
            TokenStore destinationTokenStore =
                await _asyncTokenStoreRepository.GetByIdAsync(importRequest.DestinationTokenStoreId);
            // The import stops here, before any per-request work, if the store id does not
            // resolve. The overwrite branches below rely on this store having passed the
            // permission check.
            if (destinationTokenStore == null)
            {
                throw new ArgumentException("Token store not found");
            }

            /*
             * Check if the caller of this function has the right access over the token store.
             */
            
            if (!await PermissionsHelper.CanUserOperateResource(importRequest.PermissionsClaimValue, destinationTokenStore, "IMT"))
            {
                // This check is made against the destination store. Each overwrite branch repeats
                // it against the existing token's current store, so moving a token needs the right
                // on both stores.
                throw new ArgumentException("You do not have permission to import tokens into this token store");
            } 

            //Attempt to get the default token conditon from the db
            TokenCondition defaultTokenCondition = await _asyncTokenConditionRepository.FirstOrDefaultAsync(new DefaultTokenConditionSpecification());
            // Every newly created token in every branch takes this condition's id, so a missing
            // default stops the whole import rather than each row.
            if (defaultTokenCondition == null)
            {
                throw new ArgumentException("Default token condition does not exist");
            }

            //Create a new bulk token import result
            BulkTokenImportResult result = new BulkTokenImportResult();
            // Set to the full request count, including duplicates. The success count at the end is
            // derived by subtracting failures from this figure.
            result.NumberOfRequestsProcessed = importRequest.TokenImportRequests.Count;
            
            //identify duplicated serial numbers in the token import request and remove them, marking them as
            //failed requests in the results
            var duplicateSerials = importRequest.TokenImportRequests.GroupBy(x => x.SerialNumber).Where(g => g.Count() > 1).Select(x => x.Key).ToList();
            // Every occurrence of a repeated serial is failed, not just the extra ones. For
            // serials A, A, B both A rows get "Duplicate Serial", and only B reaches the product
            // loop.
            foreach (TokenImportRequest duplicate in importRequest.TokenImportRequests.Where(x => duplicateSerials.Contains(x.SerialNumber)))
            {
                TokenImportResult duplicateResult = new TokenImportResult()
                {
                    SerialNumber = duplicate.SerialNumber,
                    Error = "Duplicate Serial",
                    RequestId =  duplicate.RequestId
                };
                // These failures are added before any import work, so they appear first in
                // FailedTokenImportResults.
                result.FailedTokenImportResults.Add(duplicateResult);
            }
            

            //Determine which logic to use for the token import based on the TokenProductId in the BulkTokenImportRequest
            var tokenProduct = await _asyncTokenProductRepository.GetByIdAsync(importRequest.TokenProductId);
            
            // TokenProductId must resolve to a product, because its type is read here directly.
            // Each case filters out duplicateSerials again, so a duplicated row is never imported
            // under any product type.
            switch (tokenProduct.TokenProductType)
            {
                // OATH rows carry a secret and a time skew or counter. Both are set on creation
                // and compared field by field on overwrite.
                case TokenProductType.OathOtpToken:
                {
                    //Loop through each request and attempt to perform an import action
                    foreach (TokenImportRequest tokenImportRequest in importRequest.TokenImportRequests.Where(x => !duplicateSerials.Any(ds => ds == x.SerialNumber)))
                    {
                        // Any exception inside, including the permission ArgumentException thrown
                        // below and decoding errors from Base32 or hex, is caught per row. The row
                        // then becomes a failed result carrying the exception message.
                        try
                        {
                    
                            // When the caller said an asset number was supplied but sent a blank
                            // one, it becomes null. The checks below then skip it, and an
                            // overwrite clears the stored value.
                            if (tokenImportRequest.AssetNumberProvided && string.IsNullOrWhiteSpace(tokenImportRequest.AssetNumber))
                            {
                                tokenImportRequest.AssetNumber = null;
                            }
                    
                            //Check if the asset number is already assigned to a token that is a different serial number
                            if (!string.IsNullOrWhiteSpace(tokenImportRequest.AssetNumber))
                            {
                                // For OATH the conflict is ignored when the token holding the
                                // asset number has the same serial. Re-importing a token with its
                                // own asset number therefore passes, while a different serial
                                // fails the row.
                                Token assignedAssetNumberToken = await _asyncTokenRepository.FirstOrDefaultAsync(new TokenByOrgIdAndAssetNumberSpecification(importRequest.OrgId, tokenImportRequest.AssetNumber));
                
                                if (assignedAssetNumberToken != null && assignedAssetNumberToken.SerialNumber != tokenImportRequest.SerialNumber)
                                {
                                    result.FailedTokenImportResults.Add(new TokenImportResult{Error = $"A token with the serial number {assignedAssetNumberToken.SerialNumber} is already assigned asset number {tokenImportRequest.AssetNumber}. Please either remove this asset number from this token or use a different asset number",RequestId = tokenImportRequest.RequestId, SerialNumber = tokenImportRequest.SerialNumber});
                                    continue;
                                }
                            }
                    
                            // Check if there is an existing token for the serialnumber and tokenProductId of the import request
                            var sis = new TokenBySerialNumberAndTokenProductIdSpecification(tokenImportRequest.SerialNumber, importRequest.TokenProductId);
                            // Matches on serial and product together, so the same serial under
                            // another product is not treated as existing here.
                            Token token = await _asyncTokenRepository.SingleOrDefaultAsync(sis);
                    
                            if (token == null)
                            {
                                // token does not exist, create a new one
                                var newToken = new OathOtpToken(importRequest.TokenProductId,
                                    importRequest.DestinationTokenStoreId, tokenImportRequest.SerialNumber,
                                    importRequest.SecretEncodingType == SecretEncodingType.Base32
                                        ? Base32.FromBase32(tokenImportRequest.Secret)
                                        : ConvertHexStringIntoBytes(tokenImportRequest.Secret),
                                    tokenImportRequest.TimeSkewOrCounter ?? 0,
                                    importRequest.OrgId, false, defaultTokenCondition.TokenConditionId, tokenImportRequest.AssetNumber);
                    
                    
                                // A secret is decoded as Base32 only when SecretEncodingType is
                                // Base32; every other encoding goes through
                                // ConvertHexStringIntoBytes. A missing TimeSkewOrCounter starts at
                                // 0.
                                await _oathTokenRepository.CreateOathOtpToken(newToken);
                            }
                            else if (importRequest.TokenOverwriteEnabled)
                            {
                                // token already exists and we can overwrite the existing token based on the settings of the import request
                                TokenStore currentTokenStore = await _asyncTokenStoreRepository.GetByIdAsync(token.TokenStoreId);
                                // This is a second permission check, against the store the token
                                // sits in now. A null store also fails the check, so the row ends
                                // up in the failures through the catch below.
                                if (currentTokenStore == null || !await PermissionsHelper.CanUserOperateResource(importRequest.PermissionsClaimValue, currentTokenStore, "IMT"))
                                {
                                    throw new ArgumentException("You do not have permission to overwrite this token");
                                }
                                var originalOath = await _oathTokenRepository.GetOathOtpToken(token.TokenId);
                                byte[] newSecret = importRequest.SecretEncodingType == SecretEncodingType.Base32
                                    ? Base32.FromBase32(tokenImportRequest.Secret)
                                    : ConvertHexStringIntoBytes(tokenImportRequest.Secret);
                    
                                // originalOath.Secret is compared byte by byte with the newly
                                // decoded secret. A different length counts as different.
                                var secretValuesDifferent = !ByteArraysEqual(newSecret, originalOath.Secret);
                                var tokenStoreValuesDifferent = importRequest.DestinationTokenStoreId != originalOath.TokenStoreId;
                                // A missing counter keeps the stored value unless the secret
                                // changes, in which case it resets to 0. Example: stored counter 5
                                // with no counter in the request gives 5 and no change when the
                                // secret is the same, but 0 and a change when the secret differs.
                                // The update below uses the same expression.
                                var timeSkewOrCounterDifferent = originalOath.TimeSkewOrCounter != (tokenImportRequest.TimeSkewOrCounter ?? (secretValuesDifferent ? 0 : originalOath.TimeSkewOrCounter));
                                // The stored asset number is kept unless the caller marked it as
                                // provided. A provided blank value was already turned into null
                                // above, which clears it.
                                var assetNumber = tokenImportRequest.AssetNumberProvided ? tokenImportRequest.AssetNumber : originalOath.AssetNumber;
                                // This compares the request's AssetNumber whether or not it was
                                // provided. Example: not provided, request value null, stored
                                // "A1": this is true and an update is sent, but assetNumber still
                                // carries "A1".
                                var assetNumberChanged = !string.Equals(tokenImportRequest.AssetNumber, originalOath.AssetNumber);
                    
                                // The repository is only called when at least one of the four
                                // values differs. The warning below is still added either way.
                                if (tokenStoreValuesDifferent || timeSkewOrCounterDifferent || secretValuesDifferent || assetNumberChanged)
                                {
                                    await _oathTokenRepository.UpdateOathToken(new OathOtpTokenUpdateRequest
                                    {
                                        Secret = newSecret,
                                        TimeSkewOrCounter =  (tokenImportRequest.TimeSkewOrCounter ?? (secretValuesDifferent ? 0 : originalOath.TimeSkewOrCounter)),
                                        TokenId = token.TokenId,
                                        TokenStoreId = importRequest.DestinationTokenStoreId,
                                        AssetNumber = assetNumber
                                    });
                                }
                    
                                // Every overwrite that gets this far yields a warning even if
                                // nothing changed. Warnings are not failures, so these rows still
                                // count as successful.
                                result.TokenImportResultWarnings.Add(new TokenImportResult
                                {
                                    Warning = $"Token Secret {(secretValuesDifferent ? "Overwritten" : "Identical")}, Token Time Skew or counter {(timeSkewOrCounterDifferent ? "Overwritten" : "Identical")}, Token {(tokenStoreValuesDifferent ? "Moved to different Token Store" : "Store Identical")} and asset number {(assetNumberChanged ? "updated" : "identical")}",
                                    RequestId = tokenImportRequest.RequestId,
                                    SerialNumber = tokenImportRequest.SerialNumber
                                });
                            }
                            else
                            {
                                // token already exists and we cannot overwrite it, error
                                var importResult = new TokenImportResult
                                {
                                    Error = "Token already exists",
                                    RequestId = tokenImportRequest.RequestId,
                                    SerialNumber = tokenImportRequest.SerialNumber
                                };
                                // This is reached only when the token exists and
                                // TokenOverwriteEnabled is false. The row fails without anything
                                // being read or written.
                                result.FailedTokenImportResults.Add(importResult);
                            }
                        }
                        catch (Exception e)
                        {
                            // The exception message goes straight into the row's Error, so the
                            // texts of the ArgumentExceptions in this method reach the report.
                            var importResult = new TokenImportResult
                            {
                                Error = e.Message,
                                RequestId = tokenImportRequest.RequestId,
                                SerialNumber = tokenImportRequest.SerialNumber
                            };
                            result.FailedTokenImportResults.Add(importResult);
                        }
                    }

                    break;
                }
                // FIDO tokens are created with a null secret, and their overwrite only moves the
                // store or changes the asset number, through the generic token entity.
                case TokenProductType.FidoToken:
                    foreach (TokenImportRequest tokenImportRequest in importRequest.TokenImportRequests.Where(x => !duplicateSerials.Any(ds => ds == x.SerialNumber)))
                    {
                        try
                        {
                            //If the asset number has been specified but is set to null, convert it to null from an empty string
                            if (tokenImportRequest.AssetNumberProvided && string.IsNullOrWhiteSpace(tokenImportRequest.AssetNumber))
                            {
                                tokenImportRequest.AssetNumber = null;
                            }
                            
                            // Check if there is an existing token for the serialnumber and tokenProductId of the import request
                            var specification =
                                new TokenBySerialNumberAndTokenProductIdSpecification(tokenImportRequest.SerialNumber,
                                    importRequest.TokenProductId);
                            // The lookup happens before the asset-number check, so for FIDO, RFID
                            // and grid cards the conflict rules differ between new and existing
                            // tokens.
                            var genericToken =
                                await _asyncTokenRepository.SingleOrDefaultAsync(specification);
                
                            if (genericToken == null)
                            {
                                
                                //Check if the asset number is already assigned to a token that is a different serial number
                                if (!string.IsNullOrWhiteSpace(tokenImportRequest.AssetNumber))
                                {
                                    // For a new token, any token already holding this asset number
                                    // in the organisation blocks the row; its serial is not
                                    // compared.
                                    Token assignedAssetNumberToken = await _asyncTokenRepository.FirstOrDefaultAsync(new TokenByOrgIdAndAssetNumberSpecification(importRequest.OrgId, tokenImportRequest.AssetNumber));
                
                                    if (assignedAssetNumberToken != null)
                                    {
                                        result.FailedTokenImportResults.Add(new TokenImportResult{Error = $"A token with the serial number {assignedAssetNumberToken.SerialNumber} is already assigned asset number {tokenImportRequest.AssetNumber}. Please either remove this asset number from this token or use a different asset number",RequestId = tokenImportRequest.RequestId, SerialNumber = tokenImportRequest.SerialNumber});
                                        continue;
                                    }
                                }
                
                                // token does not exist, create a new one
                                await _asyncTokenRepository.AddAsync(
                                    new FidoToken(importRequest.TokenProductId,
                                        importRequest.DestinationTokenStoreId, tokenImportRequest.SerialNumber, null,
                                        importRequest.OrgId, false, defaultTokenCondition.TokenConditionId, tokenImportRequest.AssetNumber));
                            }
                            else if (importRequest.TokenOverwriteEnabled)
                            {
                                // token already exists and we can overwrite the existing token based on the settings of the import request
                                TokenStore currentTokenStore = await _asyncTokenStoreRepository.GetByIdAsync(genericToken.TokenStoreId);
                                // Same second permission check as in the OATH branch, against the
                                // token's current store.
                                if (currentTokenStore == null || !await PermissionsHelper.CanUserOperateResource(importRequest.PermissionsClaimValue, currentTokenStore, "IMT"))
                                {
                                    throw new ArgumentException("You do not have permission to overwrite this token");
                                }
                                var newStoreValuesDifferent =
                                    importRequest.DestinationTokenStoreId != genericToken.TokenStoreId;
                
                                var assetNumber = tokenImportRequest.AssetNumberProvided ? tokenImportRequest.AssetNumber : genericToken.AssetNumber;
                                // True only when the caller supplied an asset number and it
                                // differs from the stored one. Unlike the OATH, RFID and grid card
                                // branches, an unsupplied value never counts as a change here.
                                var assetNumberChanged = tokenImportRequest.AssetNumberProvided && !string.Equals(tokenImportRequest.AssetNumber, genericToken.AssetNumber) && tokenImportRequest.AssetNumberProvided;
                
                                // Only the in-memory entity changes at this point. It is saved by
                                // the UpdateAsync call further down.
                                if (newStoreValuesDifferent)
                                {
                                    //update the token store of the generic token
                                    genericToken.TokenStoreId = importRequest.DestinationTokenStoreId;
                                }
                
                                // The conflict check runs only when the number changes to a
                                // non-blank value. Clearing an asset number skips the lookup.
                                if (assetNumberChanged && !string.IsNullOrWhiteSpace(tokenImportRequest.AssetNumber))
                                {
                                    Token assignedAssetNumberToken = await _asyncTokenRepository.FirstOrDefaultAsync(new TokenByOrgIdAndAssetNumberSpecification(importRequest.OrgId, tokenImportRequest.AssetNumber));
                
                                    if (assignedAssetNumberToken != null)
                                    {
                                        result.FailedTokenImportResults.Add(new TokenImportResult{Error = $"A token with the serial number {assignedAssetNumberToken.SerialNumber} is already assigned asset number {tokenImportRequest.AssetNumber}. Please either remove this asset number from this token or use a different asset number",RequestId = tokenImportRequest.RequestId, SerialNumber = tokenImportRequest.SerialNumber});
                                        // Continuing here skips UpdateAsync, so this code saves
                                        // neither the asset number nor the store move for that
                                        // row.
                                        continue;
                                    }
                                }
                                
                                // A single UpdateAsync saves both the store move and the asset
                                // number. assetNumber falls back to the stored value when none was
                                // provided.
                                if (newStoreValuesDifferent || assetNumberChanged)
                                {
                                    genericToken.AssetNumber = assetNumber;
                                    //call the update method once the required changes have been made on the generic token entity
                                    await _asyncTokenRepository.UpdateAsync(genericToken);
                                }
                
                
                                // Added for every FIDO overwrite that passes the checks, including
                                // ones where nothing changed.
                                result.TokenImportResultWarnings.Add(new TokenImportResult
                                {
                                    Warning =
                                        $"Token {(newStoreValuesDifferent ? "Moved to different Token Store" : "Store Identical")} and asset number {(assetNumberChanged ? "updated" : "identical")}",
                                    RequestId = tokenImportRequest.RequestId,
                                    SerialNumber = tokenImportRequest.SerialNumber
                                });
                            }
                            else
                            {
                                // token already exists and we cannot overwrite it, error
                                var importResult = new TokenImportResult
                                {
                                    Error = "Token already exists",
                                    RequestId = tokenImportRequest.RequestId,
                                    SerialNumber = tokenImportRequest.SerialNumber
                                };
                                result.FailedTokenImportResults.Add(importResult);
                            }
                        }
                        catch (Exception e)
                        {
                            var importResult = new TokenImportResult
                            {
                                Error = e.Message,
                                RequestId = tokenImportRequest.RequestId,
                                SerialNumber = tokenImportRequest.SerialNumber
                            };
                            result.FailedTokenImportResults.Add(importResult);
                        }
                    }
                    break;
                // RFID rows carry the UID in Secret. New tokens keep no asset number here, because
                // the RfidToken constructor call is not given one.
                case TokenProductType.RfidToken:
                    // RFID import logic, we expect the secret to be the UID in hex
                    foreach (TokenImportRequest tokenImportRequest in importRequest.TokenImportRequests.Where(x => !duplicateSerials.Any(ds => ds == x.SerialNumber)))
                    {
                        try 
                        {
                            //If the asset number has been specified but is set to null, convert it to null from an empty string
                            if (tokenImportRequest.AssetNumberProvided && string.IsNullOrWhiteSpace(tokenImportRequest.AssetNumber))
                            {
                                tokenImportRequest.AssetNumber = null;
                            }
                            
                            // Check if there is an existing token for the serialnumber and tokenProductId of the import request
                            var specification =
                                new TokenBySerialNumberAndTokenProductIdSpecification(tokenImportRequest.SerialNumber,
                                    importRequest.TokenProductId);
                            // Same serial-and-product lookup as the other branches. A match sends
                            // the row to the overwrite or "already exists" path.
                            var genericToken =
                                await _asyncTokenRepository.SingleOrDefaultAsync(specification);
                
                            if (genericToken == null)
                            {
                                
                                //Check if the asset number is already assigned to a token that is a different serial number
                                if (!string.IsNullOrWhiteSpace(tokenImportRequest.AssetNumber))
                                {
                                    Token assignedAssetNumberToken = await _asyncTokenRepository.FirstOrDefaultAsync(new TokenByOrgIdAndAssetNumberSpecification(importRequest.OrgId, tokenImportRequest.AssetNumber));
                
                                    if (assignedAssetNumberToken != null)
                                    {
                                        result.FailedTokenImportResults.Add(new TokenImportResult{Error = $"A token with the serial number {assignedAssetNumberToken.SerialNumber} is already assigned asset number {tokenImportRequest.AssetNumber}. Please either remove this asset number from this token or use a different asset number",RequestId = tokenImportRequest.RequestId, SerialNumber = tokenImportRequest.SerialNumber});
                                        continue;
                                    }
                                }
                                
                                // token does not exist, create a new one
                                RfidToken rfidToken = new RfidToken(importRequest.TokenProductId,importRequest.DestinationTokenStoreId, tokenImportRequest.SerialNumber, Convert.FromHexString(tokenImportRequest.Secret),importRequest.OrgId, defaultTokenCondition.TokenConditionId);
                                // The UID was decoded with Convert.FromHexString, which accepts
                                // upper and lower case and throws FormatException on odd length or
                                // non-hex characters. The catch below records that as a failed
                                // row.
                                rfidToken = await _rfidTokenRepository.CreateRfidToken(rfidToken);
                
                            }
                            else if (importRequest.TokenOverwriteEnabled)
                            {
                                //token already exists but overwrite is enabled
                
                                TokenStore currentTokenStore = await _asyncTokenStoreRepository.GetByIdAsync(genericToken.TokenStoreId);
                                if (currentTokenStore == null || !await PermissionsHelper.CanUserOperateResource(importRequest.PermissionsClaimValue, currentTokenStore, "IMT"))
                                {
                                    throw new ArgumentException("You do not have permission to overwrite this token");
                                }
                                // Loaded so the UID, store and asset number can be compared with
                                // the request.
                                var originalRfid = await _rfidTokenRepository.GetRfidToken(genericToken.TokenId);
                                // The overwrite path parses with ConvertHexStringIntoBytes
                                // instead, which rejects odd lengths and non-hex characters with
                                // an ArgumentException.
                                byte[] newSecret = ConvertHexStringIntoBytes(tokenImportRequest.Secret);
                                var uidValuesDifferent = !ByteArraysEqual(newSecret, originalRfid.Uid);
                                // assetNumberChanged holds whether the destination store differs
                                // from the token's current store. It drives the "Moved to
                                // different Token Store" part of the warning.
                                var assetNumberChanged = importRequest.DestinationTokenStoreId != originalRfid.TokenStoreId;
                                var assetNumber = tokenImportRequest.AssetNumberProvided ? tokenImportRequest.AssetNumber : originalRfid.AssetNumber;
                                // Compares the request's value even when AssetNumberProvided is
                                // false, as in the OATH branch.
                                var assetNumberDifferent = !string.Equals(tokenImportRequest.AssetNumber, originalRfid.AssetNumber);

                                // An update is sent when the store, the UID or the asset number
                                // differs. The request always carries newSecret, even when only
                                // the store or asset number changed.
                                if (assetNumberChanged || uidValuesDifferent || assetNumberDifferent)
                                {
                                    await _rfidTokenRepository.UpdateRfidToken(new RfidTokenUpdateRequest
                                    {
                                        Secret = newSecret,
                                        TokenId =  genericToken.TokenId,
                                        TokenStoreId = importRequest.DestinationTokenStoreId,
                                        AssetNumber = assetNumber
                                    });
                                }

                                // One warning per RFID overwrite, reporting secret, store and
                                // asset number as overwritten or identical.
                                result.TokenImportResultWarnings.Add(new TokenImportResult
                                {
                                    Warning = $"Token Secret {(uidValuesDifferent ? "Overwritten" : "Identical")}, Token {(assetNumberChanged? "Moved to different Token Store" : "Store Identical")} and asset number {(assetNumberDifferent? "updated" : "identical")}",
                                    RequestId = tokenImportRequest.RequestId,
                                    SerialNumber = tokenImportRequest.SerialNumber
                                });
                            }
                            else
                            {
                                // token already exists and we cannot overwrite it, error
                                var importResult = new TokenImportResult
                                {
                                    Error = "Token already exists",
                                    RequestId = tokenImportRequest.RequestId,
                                    SerialNumber = tokenImportRequest.SerialNumber
                                };
                                result.FailedTokenImportResults.Add(importResult);
                            }
                        }
                        catch (Exception e)
                        {
                            var importResult = new TokenImportResult
                            {
                                Error = e.Message,
                                RequestId = tokenImportRequest.RequestId,
                                SerialNumber = tokenImportRequest.SerialNumber
                            };
                            result.FailedTokenImportResults.Add(importResult);
                        }
                    }
                    break;
                // For grid cards, the secret's length must equal GridWidth times GridHeight. This
                // branch checks that only when overwriting; new tokens are passed to the
                // GridCardToken constructor.
                case TokenProductType.GridCardToken:
                    // Grid Card import logic, we expect the secret to be a seed string containing the same number of
                    // characters as cells in the grid card
                    foreach (TokenImportRequest tokenImportRequest in importRequest.TokenImportRequests.Where(x => !duplicateSerials.Any(ds => ds == x.SerialNumber)))
                    {
                        try 
                        {
                            //If the asset number has been specified but is set to null, convert it to null from an empty string
                            if (tokenImportRequest.AssetNumberProvided && string.IsNullOrWhiteSpace(tokenImportRequest.AssetNumber))
                            {
                                tokenImportRequest.AssetNumber = null;
                            }
                            
                            // Check if there is an existing token for the serialnumber and tokenProductId of the import request
                            var specification =
                                new TokenBySerialNumberAndTokenProductIdSpecification(tokenImportRequest.SerialNumber,
                                    importRequest.TokenProductId);
                            var genericToken =
                                await _asyncTokenRepository.SingleOrDefaultAsync(specification);
                
                            if (genericToken == null)
                            {
                                //Check if the asset number is already assigned to a token that is a different serial number
                                if (!string.IsNullOrWhiteSpace(tokenImportRequest.AssetNumber))
                                {
                                    Token assignedAssetNumberToken = await _asyncTokenRepository.FirstOrDefaultAsync(new TokenByOrgIdAndAssetNumberSpecification(importRequest.OrgId, tokenImportRequest.AssetNumber));
                
                                    if (assignedAssetNumberToken != null)
                                    {
                                        result.FailedTokenImportResults.Add(new TokenImportResult{Error = $"A token with the serial number {assignedAssetNumberToken.SerialNumber} is already assigned asset number {tokenImportRequest.AssetNumber}. Please either remove this asset number from this token or use a different asset number",RequestId = tokenImportRequest.RequestId, SerialNumber = tokenImportRequest.SerialNumber});
                                        continue;
                                    }
                                }
                                
                                // token does not exist, create a new one
                                GridCardToken gridCardToken = new GridCardToken(importRequest.TokenProductId,importRequest.DestinationTokenStoreId, tokenImportRequest.SerialNumber, tokenImportRequest.GridWidth,tokenImportRequest.GridHeight,tokenImportRequest.Secret.Trim(), importRequest.OrgId, defaultTokenCondition.TokenConditionId, tokenImportRequest.AssetNumber);
                                // The new token gets the trimmed secret. The overwrite path below
                                // checks and stores the secret untrimmed.
                                gridCardToken = await _gridCardTokenRepository.CreateGridCardToken(gridCardToken);
                
                            }
                            else if (importRequest.TokenOverwriteEnabled)
                            {
                                //token already exists but overwrite is enabled
                
                                TokenStore currentTokenStore = await _asyncTokenStoreRepository.GetByIdAsync(genericToken.TokenStoreId);
                                if (currentTokenStore == null || !await PermissionsHelper.CanUserOperateResource(importRequest.PermissionsClaimValue, currentTokenStore, "IMT"))
                                {
                                    throw new ArgumentException("You do not have permission to overwrite this token");
                                }
                                // Loaded so the stored width, height, cells and store can be
                                // compared with the request.
                                var originalGridCard = await _gridCardTokenRepository.GetGridCardToken(genericToken.TokenId);
                
                                // Example: a 5 by 4 grid needs exactly 20 characters. Surrounding
                                // whitespace counts, because the secret is not trimmed on this
                                // path.
                                if (tokenImportRequest.Secret.Length != tokenImportRequest.GridWidth * tokenImportRequest.GridHeight)
                                {
                                    throw new ArgumentException(
                                        "Secret does not contain the correct number of characters for the grid specified");
                                }
                                
                                // A change in either dimension counts as a grid size change.
                                var gridSizeValuesDifferent = originalGridCard.Width != tokenImportRequest.GridWidth || originalGridCard.Height != tokenImportRequest.GridHeight;
                                // A size change marks the secret as different without comparing
                                // cells. The cell walk uses the stored dimensions, so it is only
                                // run when those dimensions match the request and the length check
                                // above has passed.
                                var secretStringDifferent = gridSizeValuesDifferent || IsGridCardSeedStringDifferentToTokenSecret(tokenImportRequest.Secret, originalGridCard);
                                // newAssetNumberValuesDifferent holds whether the destination
                                // store differs from the token's current store, and it drives the
                                // store part of the warning.
                                var newAssetNumberValuesDifferent = importRequest.DestinationTokenStoreId != originalGridCard.TokenStoreId;
                                
                                var assetNumber = tokenImportRequest.AssetNumberProvided ? tokenImportRequest.AssetNumber : originalGridCard.AssetNumber;
                                // Compares the request's AssetNumber with the stored one
                                // regardless of AssetNumberProvided.
                                var assetNumberDifferent = !string.Equals(tokenImportRequest.AssetNumber, originalGridCard.AssetNumber);

                                
                                if (newAssetNumberValuesDifferent || secretStringDifferent || assetNumberDifferent || gridSizeValuesDifferent)
                                {
                                    // The store id comes from the store loaded at the start by
                                    // DestinationTokenStoreId. Width, height and the untrimmed
                                    // secret are always sent together, so the grid is rewritten as
                                    // a whole.
                                    await _gridCardTokenRepository.UpdateGridCardToken(genericToken.TokenId,
                                        destinationTokenStore.TokenStoreId, assetNumber, tokenImportRequest.GridWidth,
                                        tokenImportRequest.GridHeight, tokenImportRequest.Secret);
                                }

                                // Reports the secret, store, grid size and asset number, each as
                                // changed or identical.
                                result.TokenImportResultWarnings.Add(new TokenImportResult
                                {
                                    Warning = $"Token Secret {(secretStringDifferent? "Overwritten" : "Identical")}, Token {(newAssetNumberValuesDifferent ? "Moved to different Token Store" : "Store Identical")}, Token Grid size {(gridSizeValuesDifferent ? "updated" : "identical")} and asset number {(assetNumberDifferent ? "updated" : "identical")}",
                                    RequestId = tokenImportRequest.RequestId,
                                    SerialNumber = tokenImportRequest.SerialNumber
                                });
                            }
                            else
                            {
                                // token already exists and we cannot overwrite it, error
                                var importResult = new TokenImportResult
                                {
                                    Error = "Token already exists",
                                    RequestId = tokenImportRequest.RequestId,
                                    SerialNumber = tokenImportRequest.SerialNumber
                                };
                                result.FailedTokenImportResults.Add(importResult);
                            }
                        }
                        catch (Exception e)
                        {
                            var importResult = new TokenImportResult
                            {
                                Error = e.Message,
                                RequestId = tokenImportRequest.RequestId,
                                SerialNumber = tokenImportRequest.SerialNumber
                            };
                            result.FailedTokenImportResults.Add(importResult);
                        }
                    }
                    break;
                // Any other product type throws. This happens after the start event, so no closing
                // progress event follows.
                default:
                    throw new NotSupportedException();
            }

            // Example: 10 requests, 3 failures and 2 warnings give 7 successful, of which 2 carry
            // warnings. Duplicates and conflicts are all inside the failures.
            result.NumberOfFailedRequests = result.FailedTokenImportResults.Count;
            result.NumberOfSuccessfulRequests = result.NumberOfRequestsProcessed - result.NumberOfFailedRequests;
            // The property name NumerOfRequestWarnings is used as it stands on
            // BulkTokenImportResult.
            result.NumerOfRequestWarnings = result.TokenImportResultWarnings.Count;

            //Publish the final progress task
            OnTaskProgress.Invoke(this, new ProgressEventArgs
            {
                Finished = true,
                Message = "Token import complete",
                TaskReport = result
            });
        }

        /// <summary>
        /// Imports one RFID token into a chosen store and returns the created entity. Unlike the
        /// bulk path, every check failure throws straight to the caller.
        /// </summary>
        public async Task<RfidToken> ImportRfidToken(RfidTokenImportRequest request)
        {
            
            var destinationTokenStore =
                await _asyncTokenStoreRepository.GetByIdAsync(request.TokenStoreId);

            // The permission check comes first, before the duplicate and licence checks, so a
            // caller without rights learns nothing about the serial.
            if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, destinationTokenStore, "IMT"))
            {
                throw new ArgumentException("You do not have permission to import tokens into this token store");
            }

            //Check if the RFID token is already in the token inventory
            if (await _asyncTokenRepository.AnyAsync(new TokenByOrgIdAndSerialNumberSpecification(request.OrgId,request.SerialNumber)))
            {
                // The duplicate check covers the whole organisation by serial, whatever the
                // product, which is wider than the bulk path's serial-and-product lookup.
                throw new ArgumentException("This token has already been added to the token inventory");
            }

            //Check if the organisation has enough licenses to import a certain amount of tokens
            if (!await _licenseService.CanOrganisationImportTokens(request.OrgId, 1, false))
            {
                // Asks for room for exactly one token, with the third argument fixed to false; the
                // bulk path passes UseDbValueForCacMachineId there.
                throw new ArgumentException("Your organisation does not have enough licenses to import the requested amount of tokens");
            }
            
            
            //Attempt to get the default token conditon from the db
            TokenCondition defaultTokenCondition = await _asyncTokenConditionRepository.FirstOrDefaultAsync(new DefaultTokenConditionSpecification());
            
            
            // Here the UID is decoded from Base64, while the bulk RFID path reads it as hex.
            // Callers of the two paths must encode it differently.
            RfidToken rfidToken = new RfidToken(request.TokenProductId,destinationTokenStore.TokenStoreId, request.SerialNumber, Convert.FromBase64String(request.Uid),request.OrgId, defaultTokenCondition.TokenConditionId);
            rfidToken = await _rfidTokenRepository.CreateRfidToken(rfidToken);

            return rfidToken;
        }

        /// <summary>
        /// A method used to import a RFID token via the backend. There is no permission checking on the token store.
        /// </summary>
        public async Task<RfidToken> ImportRfidTokenNoPermissionsCheck(int orgId, int tokenProductId, string serialNumber, string uid)
        {
                // Uses the organisation's default store, taken with FirstAsync. Only the
                // permission check is documented as skipped; this code also makes no duplicate or
                // licence check.
                TokenStore defaultStore = await _asyncTokenStoreRepository.FirstAsync(new TokenStoreDefaultByOrgIdSpecification(orgId));
            
            
            //Attempt to get the default token conditon from the db
            TokenCondition defaultTokenCondition = await _asyncTokenConditionRepository.FirstOrDefaultAsync(new DefaultTokenConditionSpecification());
            
            
            // The UID is Base64, as in ImportRfidToken.
            RfidToken rfidToken = new RfidToken(tokenProductId,defaultStore.TokenStoreId, serialNumber, Convert.FromBase64String(uid),orgId, defaultTokenCondition.TokenConditionId);
            rfidToken = await _rfidTokenRepository.CreateRfidToken(rfidToken);

            return rfidToken;
        }
        
        /// <summary>
        /// Creates a device fingerprint token in the organisation's default store. The raw secret
        /// bytes are passed in directly, with no decoding step.
        /// </summary>
        public async Task<DeviceFingerprintToken> ImportDeviceFingerprintTokenNoPermissionsCheck(int orgId, string serialNumber, byte[] secret)
        {
                TokenStore defaultStore = await _asyncTokenStoreRepository.FirstAsync(new TokenStoreDefaultByOrgIdSpecification(orgId));
            
            
            //Attempt to get the default token conditon from the db
            TokenCondition defaultTokenCondition = await _asyncTokenConditionRepository.FirstOrDefaultAsync(new DefaultTokenConditionSpecification());


            // The product is found by type, not by id, and the first match is used.
            var deviceFingerprintTokenProduct = await _asyncTokenProductRepository.FirstAsync(new TokenProductByTypeSpecification(TokenProductType.DeviceFingerprintToken));
            

            // The token is tied to the default store and the default condition found above.
            DeviceFingerprintToken genericToken = new DeviceFingerprintToken(deviceFingerprintTokenProduct.TokenProductId, defaultStore.TokenStoreId,
                serialNumber, secret,orgId,defaultTokenCondition.TokenConditionId);
            
            genericToken = await _deviceFingerprintTokenRepository.CreateDeviceFingerprintToken(genericToken);

            return genericToken;
        }

        /// <summary>
        /// Turns a hex string into bytes, two characters per byte. Example: "0a1F" becomes "0A1F"
        /// and then the bytes 0x0A and 0x1F. An empty string gives an empty array.
        /// </summary>
        public static byte[] ConvertHexStringIntoBytes(string tokenHexString)
        {

            // Upper-casing first lets lower-case input pass IsCharValidUpperCaseHex, which accepts
            // only upper-case A to F. A null string throws here, before any other check.
            tokenHexString = tokenHexString.ToUpper();
            
            // An odd length is rejected before the loop, so the i+1 index below always stays in
            // range.
            if (tokenHexString.Length % 2 != 0)
            {
                throw new ArgumentException("Invalid hex string. Length not mulitple of two");
            }
            
            // Each pair of characters fills one byte, so "ABCD" gives a two-byte array.
            byte[] bytes = new byte[tokenHexString.Length/2];

            for (int i = 0; i < tokenHexString.Length; i=i+2)
            {
                // Both characters are checked before conversion, so a bad pair is reported as
                // "Invalid character in hex string". Bytes already written are discarded with the
                // exception.
                if (!IsCharValidUpperCaseHex(tokenHexString[i]) ||  !IsCharValidUpperCaseHex(tokenHexString[i+1]))
                {
                    throw new ArgumentException("Invalid character in hex string");
                } 

                // Base 16 conversion of the validated pair; the array index is i/2, so i = 4 fills
                // bytes[2].
                bytes[i/2] =  Convert.ToByte(tokenHexString.Substring(i, 2), 16);
            }

            return bytes;
        }

        /// <summary>
        /// Returns true only for 0 to 9 and upper-case A to F; 'a' returns false.
        /// </summary>
        public static bool IsCharValidUpperCaseHex(char c)
        {
            bool valid = true;
            if (!((c >= 'A' && c <= 'F') || (c >= '0' && c <= '9')))
            {
                valid = false;
            }
            
            return valid;
        }
        
        /// <summary>
        /// Compares two arrays by length, then element by element, stopping at the first
        /// difference. Both arrays must be non-null, because Length is read on each.
        /// </summary>
        private static bool ByteArraysEqual(byte[] a1, byte[] a2)
        {
            // Arrays of different length are reported as different without looking at any element.
            if (a1.Length != a2.Length)
            {
                return false;
            }
            for (int i = 0; i < a1.Length; i++)
            {
                if (a1[i] != a2[i])
                {
                    return false;
                }
            }
 
            return true;
        }

        /// <summary>
        /// Reports whether the seed string differs from the stored grid cells, walking the stored
        /// grid row by row. The caller must ensure the string has at least Width times Height
        /// characters and that Secret has Height rows of at least Width cells.
        /// </summary>
        private static bool IsGridCardSeedStringDifferentToTokenSecret(string gridCardSeedString,
            GridCardToken gridCardToken)
        {
            bool valuesDifferent = false;
            int inputCharacterPosition = 0; 
            // Each char is cast to a byte, keeping its low 8 bits, so it can be compared with the
            // stored byte cells.
            byte[] gridCardSeedByteArray = gridCardSeedString.ToCharArray().Select(x => (byte) x).ToArray();
            
            // inputCharacterPosition keeps running across rows, while each row compares Width
            // cells. Example: Width 3, Height 2: row 0 compares string positions 0 to 2 with
            // Secret[0][0..2], and row 1 compares positions 3 to 5 with Secret[1][0..2].
            for (int rowPosition = 0; rowPosition < gridCardToken.Height; rowPosition++)
            {
                while(!valuesDifferent && inputCharacterPosition < (rowPosition * gridCardToken.Width) + gridCardToken.Width)
                {
                    //subtract the row offset * width from the input string position to get the current position in the key data pattern
                    if (gridCardToken.Secret[rowPosition][inputCharacterPosition - rowPosition * gridCardToken.Width] !=
                        gridCardSeedByteArray[inputCharacterPosition])
                    {
                        // The first mismatch ends the inner loop through its !valuesDifferent
                        // condition.
                        valuesDifferent = true;
                    }
                    inputCharacterPosition++;
                }

                // Leaves the outer loop as well, so no further rows are read after a mismatch.
                if(valuesDifferent)
                {
                    break;
                }
            }

            // Returns false only when every cell in the stored dimensions matched.
            return valuesDifferent;
        }
    }
}
