/*
 * Synchronises a directory's OATH token assignments with what the directory reports, and moves an
 * Entra directory from the old token API to the new one. The sync method handles two cases. For
 * Azure sources it rebuilds assignment records from downloaded tokens, then checks
 * alternative-process assignments against Azure. For Okta sources it drops assignments whose user
 * is no longer in the user list. The migration method downloads tokens through the old API,
 * rewrites the local records and lists the assignments the new API cannot hold. If the request is
 * not a drill and nothing blocks, it assigns each token through the new API and switches the
 * source over. Both methods report through OnTaskProgress, and only the final event of a run has
 * Finished set to true.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Entities.AzureAuthenticationMethods;
using ApplicationCore.Enums;
using ApplicationCore.EventArguments;
using ApplicationCore.Exceptions;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;
using Microsoft.Extensions.Logging;
using System.Text;

namespace ApplicationCore.Services;

public partial class UserTokenAssignmentService : IUserTokenAssignmentService
{
    /// <summary>
    /// Checks permission before any work. It then branches on the runtime type of the identity
    /// source, so any type other than Azure or Okta throws ArgumentException after the first
    /// progress event has been raised.
    /// </summary>
    public async Task SyncIdentitySourceOathTokens(IdentitySourceOathTokensSyncRequest syncRequest)
    {
        OnTaskProgress?.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Started Sync Process" });
        IdentitySource identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(syncRequest.IdentitySourceId);
        
        // "SUS" is the permission code passed to the shared permission check. A caller without it
        // gets AuthorizationException, and nothing has been read from or written to the directory
        // yet.
        if (!await PermissionsHelper.CanUserOperateResource(syncRequest.PermissionsClaimValue, identitySource, "SUS"))
        {
            throw new AuthorizationException("You are not authorized to sync User Directory");
        }
        
        switch (identitySource)
        {
            case AzureAdIdentitySource azureAdIdentitySource:
                // tokensSynced adds up the rebuilt OATH assignments and the alternative-process
                // assignments that survive the check. For example, 10 rebuilt and 4 checked with 1
                // deleted gives 10 + 3 = 13.
                int tokensSynced = 0;
                string extraSyncInfo = "";
                // The download and rebuild run only for premium-licensed sources. The
                // alternative-process check below runs for every Azure source.
                if (azureAdIdentitySource.AadPremiumLicenseEnabled)
                {
                    // Stays null when no source for the org uses group filtering, and that null
                    // selects the single-source path further down. Once set, it holds every source
                    // whose OATH assignments must be cleared before re-adding.
                    List<int>? identitySourcesIdsRequiringTokenAssignmentCleardown = null;
                    Dictionary<string, int> identitySourceIdByUpn = new();
                    // Loads the sibling Azure sources for the same org id, because one Azure
                    // tenant can be split across several sources by group filter. Only the first
                    // unfiltered source found is used as the fallback for users outside every
                    // group.
                    List<AzureAdIdentitySource> containingAzureIdentitySources = (await _asyncIdentitySourceRepository.ListAsync(new IdentitySourceFilterSpecification(identitySource.OrgId))).Where((x) => x is AzureAdIdentitySource).Select((x) => (AzureAdIdentitySource)x).ToList();
                    AzureAdIdentitySource? idsWithNoGroupFilter = containingAzureIdentitySources.Where(x => !x.EnableGroupFiltering).FirstOrDefault();
                    List<AzureAdIdentitySource> idssWithGroupFilterEnabled = containingAzureIdentitySources.Where(x => x.EnableGroupFiltering).ToList();

                    if (idssWithGroupFilterEnabled.Count > 0)
                    {
                        identitySourcesIdsRequiringTokenAssignmentCleardown = [];
                        if (idsWithNoGroupFilter != null)
                        {
                            identitySourcesIdsRequiringTokenAssignmentCleardown.Add(idsWithNoGroupFilter.IdentitySourceId);
                        }
                        OnTaskProgress?.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Group Filters detected for tenant. Downloading group information" });
                        foreach (AzureAdIdentitySource idsWithGroupFilter in idssWithGroupFilterEnabled)
                        {
                            identitySourcesIdsRequiringTokenAssignmentCleardown.Add(idsWithGroupFilter.IdentitySourceId);
                            // Collects the UPNs of all transitive members of this source's group.
                            // TryAdd keeps the first mapping, so a UPN that sits in several
                            // filtered groups goes to whichever filtered source comes first in the
                            // list.
                            List<string> groupUpns = await _azureADService.GetTransitiveGroupMembers(idsWithGroupFilter, idsWithGroupFilter.GroupObjectId);
                            foreach (string upn in groupUpns)
                            {
                                identitySourceIdByUpn.TryAdd(upn, idsWithGroupFilter.IdentitySourceId);
                            }
                        }
                    }

                    // Loads the product list once so each downloaded serial can be matched in
                    // memory against the products' serial-number regexes.
                    IReadOnlyList<TokenProduct> tokenProducts = await _asyncTokenProductRepository.ListAllAsync();
                    List<TokenAssignment> tokenAsssignments = [];

                    OnTaskProgress?.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Starting AD Token Download" });

                    List<AzureDownloadToken> azureDownloadTokens;

                    // The old API path passes the requesting user and key vault id. The new API
                    // path can take tokens from an uploaded CSV instead of downloading them.
                    if (!azureAdIdentitySource.UseNewApi) {
                        azureDownloadTokens = await _azureADTokenService.DownloadTokens(azureAdIdentitySource, syncRequest.UserIdMakingRequest, syncRequest.AzureKeyVaultId);
                    }
                    else if (syncRequest.UseCsv) {
                        azureDownloadTokens = await GetEntraDownloadTokensUsingCsv(azureAdIdentitySource, syncRequest.Csv);
                    }
                    else {
                        azureDownloadTokens = await _azureAdV2TokenService.DownloadTokens(azureAdIdentitySource);
                    }

                    OnTaskProgress?.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Constructing Token Assignment Records" });
                    // Downloaded entries whose serial ends in "M" are skipped entirely and produce
                    // no assignment.
                    foreach (AzureDownloadToken azureToken in azureDownloadTokens.Where(x => !x.SerialNumber.EndsWith("M")))
                    {
                        if (azureAdIdentitySource.UseNewApi)
                        {
                            // On the new API path, every "M" character is removed from the serial
                            // before it is matched against products and looked up in the
                            // repository.
                            azureToken.SerialNumber = azureToken.SerialNumber.Replace("M", "");
                        }
                        
                        // Picks the first product whose regex is not blank and matches the serial,
                        // so the order of the product list settles any overlap. A serial that
                        // matches no product is skipped silently.
                        TokenProduct? tokenProduct = tokenProducts.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.SerialNumberRegEx) && System.Text.RegularExpressions.Regex.IsMatch(azureToken.SerialNumber, x.SerialNumberRegEx));

                        if (tokenProduct != null)
                        {
                            // The token must already exist locally under that serial and product.
                            // Unknown tokens are skipped and do not create inventory.
                            Token? token = await _asyncTokenRepository.FirstOrDefaultAsync(new TokenBySerialNumberAndTokenProductIdSpecification(azureToken.SerialNumber, tokenProduct.TokenProductId));

                            if (token != null)
                            {
                                int identitySourceId = azureAdIdentitySource.IdentitySourceId;
                                // With group filtering on, the assignment goes to the filtered
                                // source that owns the user's UPN. Failing that it goes to the
                                // unfiltered source, and if there is none the token is dropped by
                                // the continue below.
                                if (identitySourcesIdsRequiringTokenAssignmentCleardown != null)
                                {
                                    if (identitySourceIdByUpn.TryGetValue(azureToken.Upn, out int identitySourceIdForGroup))
                                    {
                                        identitySourceId = identitySourceIdForGroup;
                                    }
                                    else
                                    {
                                        if (idsWithNoGroupFilter == null)
                                        {
                                            continue;
                                        }

                                        identitySourceId = idsWithNoGroupFilter.IdentitySourceId;
                                    }
                                }

                                // An assignment needs the directory's user id. Entries without one
                                // are logged and left out, so they do not appear in the count.
                                if (!string.IsNullOrWhiteSpace(azureToken.UserUuid))
                                {
                                    // Display name and UPN are stored only when the source's
                                    // settings allow it. Otherwise those fields are null.
                                    tokenAsssignments.Add(new TokenAssignment()
                                    {
                                        Activated = azureToken.Enabled,
                                        IdentitySourceId = identitySourceId,
                                        IdentitySourceUserUuid = azureToken.UserUuid,
                                        OrgId = azureAdIdentitySource.OrgId,
                                        TokenId = token.TokenId,
                                        TokenProductType = TokenProductType.OathOtpToken,
                                        AlternativeAssignmentProcess = false,
                                        UserDisplayName = azureAdIdentitySource.StoreTokenAssignmentUserDisplayName ? azureToken.DisplayName : null,
                                        Upn = azureAdIdentitySource.StoreTokenAssignmentUpn ? azureToken.Upn : null
                                    });
                                }
                                else {
                                    _logger.LogError("UUID not returned for user with UPN " + azureToken.Upn);
                                }
                            }
                        }
                    }

                    OnTaskProgress?.Invoke(this, new ProgressEventArgs { Finished = false, Message = $"{tokenAsssignments.Count} Token Assignment Contructed" });

                    // Deletion happens only after the new records are built, so a failed download
                    // or lookup above leaves the existing assignments untouched. The false
                    // argument matches the non-alternative records being rebuilt.
                    if (identitySourcesIdsRequiringTokenAssignmentCleardown != null) {
                        foreach (int identitySourceIds in identitySourcesIdsRequiringTokenAssignmentCleardown) {
                            await _tokenAssignmentRepository.DeleteIdentitySourceTokenAssignments(identitySourceIds, TokenProductType.OathOtpToken, false);
                        }
                    } else {
                        
                        await _tokenAssignmentRepository.DeleteIdentitySourceTokenAssignments(azureAdIdentitySource.IdentitySourceId, TokenProductType.OathOtpToken, false);
                    }
                    
                    OnTaskProgress?.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Existing Token Assignment Records Removed" });
                    
                    // Adds the new records and stamps LastOathSync in UTC. The stamp is saved only
                    // on the source being synced, not on its group-filtered siblings.
                    await _asyncTokenAssignmentRepository.AddRangeAsync(tokenAsssignments);
                    azureAdIdentitySource.LastOathSync = DateTime.UtcNow;
                    await _asyncIdentitySourceRepository.UpdateAsync(azureAdIdentitySource);

                    tokensSynced = tokenAsssignments.Count;
                }
                
                // Lists the alternative-process assignments for this source. Each one is checked
                // against Azure's software OATH methods for the same user and external token id,
                // and is deleted when Azure returns no such method.
                IReadOnlyList<TokenAssignment> tokenAssignments = await _asyncTokenAssignmentRepository.ListAsync(new TokenAssignmentByIdentitySourceIdAndAlternativeAssignmentProcessSpecification(identitySource.IdentitySourceId, true));
                int deletedAssignmentCount = 0;
                foreach (TokenAssignment tokenAssignment in tokenAssignments)
                {
                    // Allows up to three attempts per assignment and waits 30 seconds after every
                    // throttling response, including the last. In the worst case that is three
                    // calls and 90 seconds of waiting before the sync is aborted. Any other
                    // exception propagates at once.
                    int requestCount = 0;
                    bool requestSucceeded = false;
                    do 
                    {
                        try
                        {
                            requestCount++;
                            AzureSoftwareOathAuthenticationMethod? azureSoftwareOathAuthenticationMethod = await _azureUserAuthenticationMethodsService.GetAzureSoftwareOathAuthenticationMethod(azureAdIdentitySource, tokenAssignment.IdentitySourceUserUuid, tokenAssignment.ExternalTokenId);

                            if (azureSoftwareOathAuthenticationMethod == null)
                            {
                                await _asyncTokenAssignmentRepository.DeleteAsync(tokenAssignment);
                                deletedAssignmentCount++;
                            }

                            // Reaching here means Azure answered, whether or not the record was
                            // deleted, so the retry loop ends.
                            requestSucceeded = true;
                            break;
                        }
                        catch (TooManyRequestsException)
                        {
                            await Task.Delay(30000);
                        }
                    }
                    while(requestCount < 3);

                    if (!requestSucceeded)
                    {
                        // Aborts the whole sync partway through. Assignments already deleted in
                        // earlier iterations stay deleted, and no Finished event is raised.
                        throw new ApplicationException("Unable to make requests to Azure due to throttling");
                    }
                }

                tokensSynced += tokenAssignments.Count - deletedAssignmentCount;

                if (deletedAssignmentCount > 0)
                {
                    extraSyncInfo = $". {deletedAssignmentCount} Invalid diamond token assignment record(s) removed.";
                }

                OnTaskProgress?.Invoke(this, new ProgressEventArgs { Finished = true, Message = $"Token Sync Complete - {tokensSynced} Tokens Synced{extraSyncInfo}"});
                break;
            case OktaIdentitySource okta:
                OnTaskProgress?.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Downloading Okta User List" });
                // The map is keyed by Okta user id, and that key is compared below with each
                // assignment's IdentitySourceUserUuid.
                Dictionary<string, OktaUser> oktaUsersByIdMap = await _oktaService.GetOktaUserByIdMap(okta);

                OnTaskProgress?.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Okta User List downloaded. Getting assignment List" });
                IReadOnlyList<TokenAssignment> tokenAsssignmentsForIdentitySource= await _asyncTokenAssignmentRepository.ListAsync(new TokenAssignmentByIdentitySourceIdSpecification(okta.IdentitySourceId));

                OnTaskProgress?.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Removing assignment for deleted and deactivated users" });
                List<TokenAssignment> tokenAssignmentsToRemove = [];

                // An assignment is removed only when its user id is missing from the downloaded
                // map. No new Okta assignments are created here.
                foreach (TokenAssignment tokenAssignment in tokenAsssignmentsForIdentitySource)
                {
                    if (!oktaUsersByIdMap.ContainsKey(tokenAssignment.IdentitySourceUserUuid))
                    {
                        tokenAssignmentsToRemove.Add(tokenAssignment);
                    }
                }

                // Runs even when the list is empty. The completion message carries no counts for
                // Okta.
                await _asyncTokenAssignmentRepository.DeleteRangeAsync(tokenAssignmentsToRemove);
                OnTaskProgress?.Invoke(this, new ProgressEventArgs { Finished = true, Message = "Token Sync Complete"});
                break;
            default:
                throw new ArgumentException("User Directory does not support sync");
        }
    }

    /// <summary>
    /// Runs a full old-API OATH sync for one Entra source, then checks the results against the new
    /// API's rules. When Drill is false and no assignment breaks those rules, it pushes every
    /// assignment through the new API and switches the source to it. The final progress event
    /// carries the EntraApiMigrationResult as its TaskReport.
    /// </summary>
    public async Task MigrateEntraIdsToNewApi(EntraIdentitySourceApiMigrationRequest request) {
        List<BulkTokenEntraApiMigrationResult> tokensNotMigrated = [];
        EntraApiMigrationResult result = new();
        
        OnTaskProgress?.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Entra API Migration Started" });
        IReadOnlyList<TokenProduct> tokenProducts = await _asyncTokenProductRepository.ListAllAsync();
        List<TokenAssignment> tokenAssignments = [];
        IdentitySource identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(request.IdentitySourceId);
        
        // "MNA" is the permission code passed to the shared permission check for this operation.
        if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, identitySource, "MNA"))
        {
            throw new AuthorizationException("You are not authorized to migrate this Azure Directory to the new API");
        }

        if (identitySource == null)
        {
            throw new ArgumentException("Identity source not found");
        }
        if (identitySource is not AzureAdIdentitySource)
        {
            throw new ArgumentException("Identity source in request is not of the type Entra");
        }

        AzureAdIdentitySource azureAdIdentitySource = (AzureAdIdentitySource)identitySource;
        
        OnTaskProgress?.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Performing OATH Token Sync" });
        // Always downloads through the old API with the caller's user id and key vault id, even in
        // drill mode. The local records are rewritten from this download below.
        List<AzureDownloadToken> azureDownloadTokens = await _azureADTokenService.DownloadTokens(azureAdIdentitySource, request.UserIdMakingRequest, request.AzureKeyVaultId);
        
        List<TokenAssignment> tokenAssignmentsToBeCreatedInNewSystem = [];

       // Same filtering and matching as the sync method, but with no group-filter routing: every
       // assignment goes to this source.
       foreach (AzureDownloadToken azureToken in azureDownloadTokens.Where(x => !x.SerialNumber.EndsWith("M")))
        {
            TokenProduct? tokenProduct = tokenProducts.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.SerialNumberRegEx) && System.Text.RegularExpressions.Regex.IsMatch(azureToken.SerialNumber, x.SerialNumberRegEx));

            if (tokenProduct != null)
            {
                Token? token = await _asyncTokenRepository.FirstOrDefaultAsync(new TokenBySerialNumberAndTokenProductIdSpecification(azureToken.SerialNumber, tokenProduct.TokenProductId));

                if (token != null)
                {
                    int identitySourceId = azureAdIdentitySource.IdentitySourceId;
                    if (!string.IsNullOrWhiteSpace(azureToken.UserUuid))
                    {
                        TokenAssignment tokenAssignment = new()
                        {
                            Activated = azureToken.Enabled,
                            IdentitySourceId = identitySourceId,
                            IdentitySourceUserUuid = azureToken.UserUuid,
                            OrgId = azureAdIdentitySource.OrgId,
                            TokenId = token.TokenId,
                            TokenProductType = TokenProductType.OathOtpToken,
                            AlternativeAssignmentProcess = false,
                            UserDisplayName = azureAdIdentitySource.StoreTokenAssignmentUserDisplayName ? azureToken.DisplayName : null,
                            Upn = azureAdIdentitySource.StoreTokenAssignmentUpn ? azureToken.Upn : null
                        };
                        
                        tokenAssignments.Add(tokenAssignment);
                        
                        // The same object is kept in a second list that is later checked for
                        // migration rules and replayed through the new API.
                        tokenAssignmentsToBeCreatedInNewSystem.Add(tokenAssignment);
                    }
                    else {
                        _logger.LogError("UUID not returned for user with UPN " + azureToken.Upn);
                    }
                }
            }
        }
        
        // Replaces the source's existing non-alternative OATH assignments before the checks run,
        // so a drill also refreshes local data.
        await _tokenAssignmentRepository.DeleteIdentitySourceTokenAssignments(azureAdIdentitySource.IdentitySourceId, TokenProductType.OathOtpToken, false);
        await _asyncTokenAssignmentRepository.AddRangeAsync(tokenAssignments);
        azureAdIdentitySource.LastOathSync = DateTime.UtcNow;
        await _asyncIdentitySourceRepository.UpdateAsync(azureAdIdentitySource);
        
        OnTaskProgress?.Invoke(this, new ProgressEventArgs { Finished = false, Message = "OATH token sync complete, processing assignments" });
        // Inactive assignments block migration. Each one adds a report row and raises
        // TotalNumberOfInactiveTokens. The row's UPN comes from the first downloaded entry with
        // the same user id.
        foreach (TokenAssignment inactiveTokenAssignment in tokenAssignmentsToBeCreatedInNewSystem.Where(x => !x.Activated).ToList())
        {
            result.TotalNumberOfInactiveTokens++;
            tokensNotMigrated.Add(new BulkTokenEntraApiMigrationResult() {
                Error = "Inactive tokens cannot be migrated to new system",
                SerialNumber = inactiveTokenAssignment.Token.SerialNumber,
                ManufacturerCode = inactiveTokenAssignment.Token.TokenProduct.ManufacturerCode,
                ModelCode = inactiveTokenAssignment.Token.TokenProduct.ModelCode,
                ProductCode = inactiveTokenAssignment.Token.TokenProduct.ProductCode,
                Upn = azureDownloadTokens.Where(x => x.UserUuid == inactiveTokenAssignment.IdentitySourceUserUuid).Select(x => x.Upn).First()
            });
        }
        
        // Groups by token and source; within this method the source id is always the same. Every
        // member of a group with more than one user is reported, so a token shared by three users
        // adds three rows and raises the shared count by three.
        foreach (TokenAssignment tokenAssignmentsInolvingSharedToken in tokenAssignmentsToBeCreatedInNewSystem.GroupBy(x => new {x.TokenId, x.IdentitySourceId}).Where(g => g.Count() > 1).SelectMany(x => x.ToList()).ToList())
        {
            result.TotalNumberOfSharedTokens++;
            tokensNotMigrated.Add(new BulkTokenEntraApiMigrationResult() {
                Error = "Token cannot be assigned to multiple users in new system",
                SerialNumber = tokenAssignmentsInolvingSharedToken.Token.SerialNumber,
                ManufacturerCode = tokenAssignmentsInolvingSharedToken.Token.TokenProduct.ManufacturerCode,
                ModelCode = tokenAssignmentsInolvingSharedToken.Token.TokenProduct.ModelCode,
                ProductCode = tokenAssignmentsInolvingSharedToken.Token.TokenProduct.ProductCode,
                Upn = azureDownloadTokens.Where(x => x.UserUuid == tokenAssignmentsInolvingSharedToken.IdentitySourceUserUuid).Select(x => x.Upn).First()
            });
        }
        
        OnTaskProgress?.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Assignments Processed" });
        
        // True only when neither check found a problem. Assignment failures added later do not
        // change it.
        bool passedChecks = !tokensNotMigrated.Any();
        
        // Real migration starts only outside drill mode and only when the checks passed. Otherwise
        // only the report is built.
        if (!request.Drill && passedChecks)
        {
            result.MigrationComplete = true;
            passedChecks = true;

            int totalNumberOfAssignmentsToBeCreated = tokenAssignmentsToBeCreatedInNewSystem.Count();
            
            // Fetches the new API's serial-to-id map once, and every assignment call below reuses
            // it.
            Dictionary<string, string> tokenIdBySerialNumberMap = await _azureAdV2TokenService.GetTokenIdBySerialNumberMap(azureAdIdentitySource);
            foreach(TokenAssignment tokenAssignment in tokenAssignmentsToBeCreatedInNewSystem) {
                AzureAdAssignTokenResult assignResult;

                {
                    OnTaskProgress?.Invoke(this, new ProgressEventArgs
                    {
                        Finished = false, Message = $"Migrating assignment {result.TotalNumberOfTokensMigrated + 1} of {totalNumberOfAssignmentsToBeCreated}"
                    });
                    // Loads the full OATH token and attaches its product from the list already in
                    // memory before assigning it to the user through the new API.
                    OathOtpToken fetchedOathToken = await _oathTokenRepository.GetOathOtpToken(tokenAssignment.TokenId);
                    OathOtpToken oathToken = fetchedOathToken;
                    oathToken.TokenProduct = tokenProducts.First(x => x.TokenProductId == oathToken.TokenProductId);
                    assignResult = await _azureAdV2TokenService.AssignTokenMigrationVersion(tokenIdBySerialNumberMap, azureAdIdentitySource, tokenAssignment.IdentitySourceUserUuid, oathToken, true, null, null);
                }

                // A failure here is counted and reported but does not stop the loop. The remaining
                // assignments are still attempted.
                if (assignResult.Error == null)
                {
                    result.TotalNumberOfTokensMigrated++;
                }
                else 
                {
                    result.TotalNumberOfFailedTokenMigrations++;
 
                    tokensNotMigrated.Add(new BulkTokenEntraApiMigrationResult() {
                        Error = assignResult.Error,
                        SerialNumber = tokenAssignment.Token.SerialNumber,
                        ManufacturerCode = tokenAssignment.Token.TokenProduct.ManufacturerCode,
                        ModelCode = tokenAssignment.Token.TokenProduct.ModelCode,
                        ProductCode = tokenAssignment.Token.TokenProduct.ProductCode,
                        Upn = azureDownloadTokens.Where(x => x.UserUuid == tokenAssignment.IdentitySourceUserUuid).Select(x => x.Upn).First()
                    });
                }
            }
            
            // Clears the stored old-API credentials and turns on the new API once the loop
            // finishes, whether or not some individual assignments failed.
            azureAdIdentitySource.AccessUserCredentialStorageMethod = null;
            azureAdIdentitySource.Password = null;
            azureAdIdentitySource.UserName = null;
            azureAdIdentitySource.UseNewApi = true;
            await _asyncIdentitySourceRepository.UpdateAsync(azureAdIdentitySource);
        }

        // Builds a report with one row per assignment that was not migrated. Product codes come
        // from matching the serial again against the product regexes.
        string csvContent = "Serial Number, Manufacturer Code, Product Code, Model Code, UPN, Error\r\n";
        foreach (BulkTokenEntraApiMigrationResult token in tokensNotMigrated)
        {
            TokenProduct tokenProduct = tokenProducts.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.SerialNumberRegEx) && System.Text.RegularExpressions.Regex.IsMatch(token.SerialNumber, x.SerialNumberRegEx));
            
            csvContent += $"{token.SerialNumber},{tokenProduct.ManufacturerCode},{tokenProduct.ProductCode},{tokenProduct.ModelCode},{token.Upn},{token.Error}\r\n";
        }
        // Trim removes the trailing CRLF of the last row. The report is then encoded as UTF-8 and
        // stored as Base64 in the result.
        result.TokensNotMigratedCsvBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(csvContent.Trim()));

        string resultText;
        
        // In a drill, passedChecks alone decides the message. After a real run, passedChecks being
        // true with rows in the report means some new-API assignments failed after the switch.
        if (request.Drill)
        {
            resultText = passedChecks ? "Migration Drill Complete. Ready for migration" : "Migration Drill Complete. NOT ready for migration. Some assignment(s) within your tenant would prevent migration";
        }
        else
        {
            if (passedChecks)
            {
                resultText = tokensNotMigrated.Any() ? "Migration Complete. Please note that some token assignments could not be migrated" : "Migration Complete";
            }
            else
            {
                resultText = "Migration Failed. Some assignment(s) within your tenant have prevented migration";
            }
        }
        
        OnTaskProgress?.Invoke(this, new ProgressEventArgs { Finished = true, Message = resultText, TaskReport = result });
    }
}
