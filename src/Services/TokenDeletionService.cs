/*
 * Deletes security tokens one at a time or in batches. Before deleting, it checks the
 * organisation's licence, that each token exists, the caller's "DE" permission on it, and, for
 * Azure AD identity sources, how recently OATH and FIDO data was synced. Single deletion hands
 * assignment removal to the user-token-assignment service and then deletes the token. Bulk
 * deletion matches serial numbers to token products by regex, queues the tokens that can be
 * deleted, then removes each assignment directly from Azure AD, Okta or Salesforce before deleting
 * the token. Bulk progress and the final report are delivered only through OnTaskProgress events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ApplicationCore.Authorization;
using ApplicationCore.Enums;
using ApplicationCore.EventArguments;
using ApplicationCore.Interfaces;
using ApplicationCore.Entities;
using ApplicationCore.Entities.AzureAuthenticationMethods;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;

namespace ApplicationCore.Services
{
    /// <summary>
    /// Coordinates repositories and identity-provider services for token deletion. The single path
    /// uses only the licence, token, identity source and assignment services; the bulk path calls
    /// the provider services directly.
    /// </summary>
    public class TokenDeletionService : ITokenDeletionService
    {
        private readonly IAsyncRepository<Token> _asyncTokenRepository;
        private readonly IAsyncRepository<IdentitySource> _asyncIdentitySourceRepository;
        private readonly IOktaService _oktaService;
        private readonly ISalesForceService _salesForceService;
        private readonly IAzureADTokenService _azureADTokenService;
        private readonly IAzureADService _azureADService;
        private readonly IAsyncRepository<TokenProduct> _asyncTokenProductRepository;
        private readonly IAzureUserAuthenticationMethodsService _azureUserAuthenticationMethodsService;
        private readonly IUserTokenAssignmentService _userTokenAssignmentService;
        private readonly IAzureAdV2TokenService _azureAdV2TokenService;
        private readonly ILicenseService _licenseService;


        /// <summary>
        /// Starts with an empty delegate, so raising the event with no subscribers does not throw a
        /// NullReferenceException.
        /// </summary>
        public event EventHandler<ProgressEventArgs> OnTaskProgress = delegate { };

        /// <summary>
        /// Stores the injected dependencies as they are given, without null checks.
        /// </summary>
        public TokenDeletionService(
            IAsyncRepository<Token> asyncTokenRepository,
            IAsyncRepository<IdentitySource> asyncIdentitySourceRepository,
            IOktaService oktaService,
            ISalesForceService salesForceService,
            IAzureADTokenService azureADTokenService,
            IAzureADService azureADService,
            IAsyncRepository<TokenProduct> asyncTokenProductRepository,
            IAzureUserAuthenticationMethodsService azureUserAuthenticationMethodsService,
            IUserTokenAssignmentService userTokenAssignmentService,
            IAzureAdV2TokenService azureAdV2TokenService,
            ILicenseService licenseService
        )
        {
            _asyncTokenRepository = asyncTokenRepository;
            _asyncIdentitySourceRepository = asyncIdentitySourceRepository;
            _oktaService = oktaService;
            _salesForceService = salesForceService;
            _azureADTokenService = azureADTokenService;
            _azureADService = azureADService;
            _asyncTokenProductRepository = asyncTokenProductRepository;
            _azureUserAuthenticationMethodsService = azureUserAuthenticationMethodsService;
            _userTokenAssignmentService = userTokenAssignmentService;
            _azureAdV2TokenService = azureAdV2TokenService;
            _licenseService = licenseService;
        }

        /// <summary>
        /// Reports every outcome through the returned result. The catch-all means callers never see
        /// an exception. Checks run in this order: licence, token lookup, permission, sync
        /// freshness, assignment removal, deletion; the first failure returns early.
        /// </summary>
        public async Task<TokenDeletionResult> DeleteToken(TokenDeletionRequest tokenDeletionRequest)
        {
            try
            {
                // The licence type comes from the request's service type: AdminConsole maps to
                // LicenseType.AdminConsole and anything else to LicenseType.Simple.
                if(!await _licenseService.DoesOrganisationHaveEnoughLicenses(tokenDeletionRequest.OrgId, tokenDeletionRequest.ServiceType == ServiceType.AdminConsole ? LicenseType.AdminConsole : LicenseType.Simple, false, false))
                {
                    return new TokenDeletionResult { Success = false, ErrorMessage = "Your Organisation does not have a licenses to complete this action" };
                }
                // This specification loads the assignments and the TokenProduct. The sync checks
                // below read token.TokenProduct, and the removal service needs the assignments.
                var token = await _asyncTokenRepository.FirstOrDefaultAsync(new TokenWithAssignmentsAndTokenProductByTokenIdSpecification(tokenDeletionRequest.TokenId));

                if (token == null) return new TokenDeletionResult { Success = false, ErrorMessage = "Token not found" };

                // "DE" is the action code checked against the caller's permissions claim for this
                // token.
                if (!await PermissionsHelper.CanUserOperateResource(tokenDeletionRequest.PermissionsClaimValue, token, "DE"))
                {
                    return new TokenDeletionResult { Success = false, ErrorMessage = "You are not authorized to delete this token" };
                }

                // All identity sources of the token's organisation are loaded. The same list is
                // used for the sync checks and passed to the assignment-removal call.
                var tokenOwningIdentitySources = await _asyncIdentitySourceRepository.ListAsync(new IdentitySourceFilterSpecification(token.OrgId));

                // Only Azure AD sources are checked, and a single stale source is enough to block
                // the deletion.
                foreach (var identitySource in tokenOwningIdentitySources.Where(x => x is AzureAdIdentitySource).Cast<AzureAdIdentitySource>())
                {
                    if (identitySource.AadPremiumLicenseEnabled && token.TokenProduct.TokenProductType == TokenProductType.OathOtpToken)
                    {
                        // A source is stale if it has never synced or last synced more than 30
                        // days ago. For example, a sync 31 days old is earlier than UtcNow minus
                        // 30 days, so the request is rejected.
                        if (!identitySource.LastOathSync.HasValue || identitySource.LastOathSync < DateTime.UtcNow.AddDays(-30))
                        {
                            return new TokenDeletionResult { Success = false, ErrorMessage = $"Please perform a OATH Token Sync for {identitySource.IdentitySourceName} and try again." };
                        }
                    }

                    // The FIDO freshness check applies to every Azure AD source, whether or not
                    // AadPremiumLicenseEnabled is set.
                    if (token.TokenProduct.TokenProductType == TokenProductType.FidoToken)
                    {
                        if (!identitySource.LastFidoSync.HasValue || identitySource.LastFidoSync < DateTime.UtcNow.AddDays(-30))
                        {
                            return new TokenDeletionResult { Success = false, ErrorMessage = $"Please perform a FIDO Token Sync for {identitySource.IdentitySourceName} and try again." };
                        }
                    }
                }

                // Assignments are removed from the external providers before the local token is
                // deleted.
                var result = await _userTokenAssignmentService.RemoveAllTokenAssignmentsFromToken(token, tokenOwningIdentitySources.ToList(), true, tokenDeletionRequest.UserIdMakingRequest, tokenDeletionRequest.AzureKeyVaultId);

                // When removal fails, the token record stays in the repository, and the service's
                // own error message is appended to the returned text.
                if(!result.Success) return new TokenDeletionResult { Success = false, ErrorMessage = $"Token Deletion has been aborted. {result.ErrorMessage}" };

                await _asyncTokenRepository.DeleteAsync(token);

                return new TokenDeletionResult { Success = true};
            }
            catch (Exception ex)
            {
                // The exception message is appended, so the caller sees the underlying cause.
                return new TokenDeletionResult { Success = false, ErrorMessage = $"An unexpected error occured whilst trying to delete token. Please try again. {ex.Message}" };
            }
        }

        /// <summary>
        /// Returns no value. Every outcome, including the licence failure, reaches subscribers as
        /// an event with Finished = true, which carries the accumulated BulkTokensActionResult.
        /// </summary>
        public async Task BulkTokenDeletion(BulkTokenDeletionRequest request)
        {
            this.OnTaskProgress(this, new ProgressEventArgs { Finished = false, Message = $"Bulk Deletion started" });

            // Collects per-request failures and the success count. The totals are filled in at the
            // end from these collections.
            var result = new BulkTokensActionResult();
            // Acts as a gate: once set, the later phases are skipped and the text becomes the
            // final event's message.
            string errorMessage = null;
            try
            {
                if(!await _licenseService.DoesOrganisationHaveEnoughLicenses(request.OrgId, request.ServiceType == ServiceType.AdminConsole ? LicenseType.AdminConsole : LicenseType.Simple, false, false))
                {
                    this.OnTaskProgress(this, new ProgressEventArgs { Finished = true, Message = "Your Organisation does not have enough licenses to complete this action", TaskReport = result });
                    return;
                }
                var tokensToDelete = new List<Token>();

                // Loads every token product, not only the organisation's, so that each serial
                // number can be matched against each product's regex.
                var tokenProducts = await _asyncTokenProductRepository.ListAllAsync();
                var identitySources = await _asyncIdentitySourceRepository.ListAsync(new IdentitySourceFilterSpecification(request.OrgId));

                // These flags record whether any request matched a FIDO or OATH product. They
                // decide which sync checks run. A flag is set even if the token is later not
                // found.
                bool fidoTokenProductsPresent = false;
                bool oathTokenProductsPresent = false;
                // More than 50 requests rejects the whole batch. Nothing is looked up, and the
                // counts stay at zero.
                if (request.BulkTokenRequests.Count > 50)
                {
                    errorMessage = "A maximum of 50 tokens can be deleted per request.";
                }

                if (errorMessage == null)
                {
                    foreach (var bulkTokenRequest in request.BulkTokenRequests)
                    {
                        // The first product with a non-blank regex that matches the serial wins,
                        // so the order returned by ListAllAsync settles any overlap.
                        TokenProduct tokenProduct = tokenProducts.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.SerialNumberRegEx) && Regex.IsMatch(bulkTokenRequest.SerialNumber, x.SerialNumberRegEx));
                        if (tokenProduct == null)
                        {
                            var failedresult = new BulkTokenActionResult { Error = "Token Product not found", ManufacturerCode = bulkTokenRequest.ManufacturerCode, ModelCode = bulkTokenRequest.ModelCode, ProductCode = bulkTokenRequest.ProductCode, RequestId = bulkTokenRequest.RequestId, SerialNumber = bulkTokenRequest.SerialNumber };
                            result.FailedBulkTokenActionResults.Add(failedresult);
                        }
                        else
                        {
                            fidoTokenProductsPresent = fidoTokenProductsPresent || (tokenProduct.TokenProductType == TokenProductType.FidoToken);
                            oathTokenProductsPresent = oathTokenProductsPresent || (tokenProduct.TokenProductType == TokenProductType.OathOtpToken);
                            var tokenSpecification = new TokenWithAssignmentsBySerialNumberAndProductIdSpecification(tokenProduct.TokenProductId, bulkTokenRequest.SerialNumber);

                            // Tokens are found by product id and serial number together, so the
                            // same serial under a different product is not matched.
                            var token = await _asyncTokenRepository.FirstOrDefaultAsync(tokenSpecification);

                            if (token == null)
                            {
                                var failedresult = new BulkTokenActionResult { ManufacturerCode = bulkTokenRequest.ManufacturerCode, ModelCode = bulkTokenRequest.ModelCode, ProductCode = bulkTokenRequest.ProductCode, SerialNumber = bulkTokenRequest.SerialNumber, Error = "Token not found", RequestId = bulkTokenRequest.RequestId };
                                result.FailedBulkTokenActionResults.Add(failedresult);
                            }
                            else if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, token, "DE"))
                            {
                                var failedresult = new BulkTokenActionResult { ManufacturerCode = bulkTokenRequest.ManufacturerCode, ModelCode = bulkTokenRequest.ModelCode, ProductCode = bulkTokenRequest.ProductCode, SerialNumber = bulkTokenRequest.SerialNumber, Error = "You are not authorized to delete this token", RequestId = bulkTokenRequest.RequestId };
                                result.FailedBulkTokenActionResults.Add(failedresult);
                            }
                            else
                            {
                                // Tokens are only queued here. No token is deleted until the sync
                                // checks pass for the whole batch.
                                tokensToDelete.Add(token);
                            }
                        }
                    }

                    // One stale Azure AD source blocks the entire batch. If several are stale,
                    // each overwrites errorMessage, so the last one checked names the source in
                    // the final message.
                    foreach (var identitySource in identitySources.Where(x => x is AzureAdIdentitySource).Cast<AzureAdIdentitySource>())
                    {
                        if (identitySource.AadPremiumLicenseEnabled)
                        {
                            if (oathTokenProductsPresent)
                            {
                                // The rule is the same as in single deletion: a source that has
                                // never synced, or whose last OATH sync is older than UtcNow minus
                                // 30 days, fails the check.
                                if (!identitySource.LastOathSync.HasValue || identitySource.LastOathSync < DateTime.UtcNow.AddDays(-30))
                                {
                                    errorMessage = $"Please perform a OATH Token Sync for {identitySource.IdentitySourceName} and try again.";
                                }
                            }
                        }
                        if (fidoTokenProductsPresent)
                        {
                            if (!identitySource.LastFidoSync.HasValue || identitySource.LastFidoSync < DateTime.UtcNow.AddDays(-30))
                            {
                                errorMessage = $"Please perform a FIDO Token Sync for {identitySource.IdentitySourceName} and try again.";
                            }
                        }
                    }
                }

                // Runs only if no batch-level error was set during validation.
                if (errorMessage == null)
                {
                   
                    foreach (var tokenToDelete in tokensToDelete)
                    {
                        // Each token has its own try block, so an exception marks only that
                        // request as failed and the loop goes on to the next token.
                        try
                        {
                            bool atLeastOneError = false;
                            // Holds the assignments that were removed successfully. Only the Okta
                            // and Salesforce branches add to it.
                            List<TokenAssignment> tokenAssignmentsUnassgined = new List<TokenAssignment>();
                            // The product is derived again with the same regex rule. The switches
                            // below rely on its concrete subclass type to pick OATH or FIDO
                            // handling.
                            var tokenProduct = tokenProducts.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.SerialNumberRegEx) && Regex.IsMatch(tokenToDelete.SerialNumber, x.SerialNumberRegEx));

                            foreach (var tokenAssignment in tokenToDelete.TokenAssignments)
                            {
                                // Assignments whose identity source is not among the
                                // organisation's sources are skipped without any action.
                                var identitySource = identitySources.FirstOrDefault(x => x.IdentitySourceId == tokenAssignment.IdentitySourceId);

                                if(identitySource != null)
                                {
                                    // Identity source types not listed here take no action for the
                                    // assignment.
                                    switch (identitySource)
                                    {
                                        case AzureAdIdentitySource azure:

                                            switch (tokenProduct)
                                            {
                                                case OathOtpTokenProduct oathOtpTokenProduct:
                                                    {
                                                        if (tokenAssignment.AlternativeAssignmentProcess) //For Legacy Azure users we use Microsoft Graph Services to manage security info. 
                                                        {
                                                            await _azureUserAuthenticationMethodsService.DeleteSoftwareOathAuthenticationMethodNoPermissionCheck(azure, tokenAssignment.IdentitySourceUserUuid, tokenAssignment.ExternalTokenId );
                                                        }
                                                        else //If AlternativeAssignmentProcess not selected (Note must have Premium Azure feature key) then use legacy API to handle tokens
                                                        {
                                                            // The user is fetched to obtain the UPN that the
                                                            // older unassignment call expects.
                                                            var user = await this._azureADService.GetUserFromAzureById(azure, tokenAssignment.IdentitySourceUserUuid);
                                                            // UseNewApi chooses the V2 token service, which
                                                            // works by token id and serial. Otherwise the older
                                                            // service unassigns by UPN and serial.
                                                            if (!azure.UseNewApi)
                                                            {
                                                                await _azureADTokenService.UnassignToken(azure, user.Upn, tokenToDelete.SerialNumber, request.UserIdMakingRequest, request.AzureKeyVaultId);
                                                            }
                                                            else
                                                            {
                                                                await _azureAdV2TokenService.DeleteToken(azure, tokenToDelete.TokenId, tokenToDelete.SerialNumber);
                                                            }
                                                        }
                                                        break;
                                                    }
                                                case FidoTokenProduct fidoTokenProduct:
                                                    {
                                                        var azureAuthMethods = await _azureUserAuthenticationMethodsService.GetFido2AuthenticationMethods(azure, tokenAssignment.IdentitySourceUserUuid );
                                                        // The FIDO method is found by a display-name prefix
                                                        // made of the serial plus "/". Serial "ABC" matches
                                                        // "ABC/key" but not "ABCD/key". If no method
                                                        // matches, nothing is deleted for this assignment.
                                                        var fido2AuthMethodToDelete = azureAuthMethods.FirstOrDefault(x => x.DisplayName.StartsWith(tokenToDelete.SerialNumber + "/"));

                                                        if (fido2AuthMethodToDelete != null)
                                                        {
                                                            await _azureUserAuthenticationMethodsService.DeleteFido2AuthenticationMethodNoPermissionCheck(azure, tokenAssignment.IdentitySourceUserUuid, fido2AuthMethodToDelete.Id);
                                                        }
                                                        break;
                                                    }
                                                default:
                                                    // The throw is caught by the per-token catch, so the
                                                    // token is recorded as failed and is not deleted.
                                                    throw new Exception("Unknown token product type");
                                            }

                                            break;
                                        case OktaIdentitySource okta:
                                            switch (tokenProduct)
                                            {
                                                case OathOtpTokenProduct oathOtpTokenProduct:
                                                    {
                                                        // Okta reports failure through an Error flag rather
                                                        // than an exception, so the loop continues with the
                                                        // token's other assignments.
                                                        var result1 = await _oktaService.UnassignOktaUserToken(okta, tokenAssignment.IdentitySourceUserUuid, tokenAssignment.ExternalTokenId);
                                                        if (result1.Error)
                                                        {
                                                            atLeastOneError = true;
                                                        }
                                                        else
                                                        {
                                                            tokenAssignmentsUnassgined.Add(tokenAssignment);
                                                        }
                                                        break;
                                                    }
                                                default:
                                                    // Okta sources support only OATH products here. Any
                                                    // other product fails this token through the
                                                    // per-token catch.
                                                    throw new Exception("Okta FIDO token deletion has not been implemented");
                                            }
                                            break;
                                        case SalesForceIdentitySource salesForce:
                                            switch (tokenProduct)
                                            {
                                                case OathOtpTokenProduct oathOtpTokenProduct:
                                                    {
                                                        // Salesforce unassignment needs only the external
                                                        // token id, not the user's id.
                                                        var result1 = await _salesForceService.UnassignSalesForceUserToken(salesForce, tokenAssignment.ExternalTokenId);
                                                        if (result1.Error)
                                                        {
                                                            atLeastOneError = true;
                                                        }
                                                        else
                                                        {
                                                            tokenAssignmentsUnassgined.Add(tokenAssignment);
                                                        }
                                                        break;
                                                    }
                                                default:
                                                    throw new Exception("SalesForce FIDO token deletion has not been implemented");
                                            }
                                            break;
                                    }
                                }                              
                            }

                            if (atLeastOneError)
                            {
                                //We have failed to remove a user from a token. Just remove the user tokens that we have 
                                //successfully removed from the token to be deleted.


                                foreach (var tokenAssignmentToRemove in tokenAssignmentsUnassgined)
                                {
                                    // The removed assignments are dropped from the entity, so the
                                    // saved token keeps only the assignments still held
                                    // externally.
                                    tokenToDelete.TokenAssignments.Remove(tokenAssignmentToRemove);
                                }
                                await _asyncTokenRepository.UpdateAsync(tokenToDelete);

                                // The original request is found by serial number so that its codes
                                // and RequestId can be echoed back. If serials are duplicated, the
                                // first request is used.
                                var bulkTokenRequest = request.BulkTokenRequests.Where(x => x.SerialNumber == tokenToDelete.SerialNumber).First();
                                var failedresult = new BulkTokenActionResult { ManufacturerCode = bulkTokenRequest.ManufacturerCode, ModelCode = bulkTokenRequest.ModelCode, ProductCode = bulkTokenRequest.ProductCode, SerialNumber = bulkTokenRequest.SerialNumber, Error = "One of more token assignments could not be removed. Token Deletion has been aborted", RequestId = bulkTokenRequest.RequestId };
                                result.FailedBulkTokenActionResults.Add(failedresult);
                            }
                            else
                            {
                                await _asyncTokenRepository.DeleteAsync(tokenToDelete);
                                // Counts only tokens that were actually deleted. Failures are
                                // counted through the failed-results list.
                                result.NumberOfSuccessfulRequests++;
                            }
                        }
                        catch (Exception ex)
                        {
                            // The same serial lookup as above links the exception to the request
                            // that produced the token.
                            var bulkTokenRequest = request.BulkTokenRequests.Where(x => x.SerialNumber == tokenToDelete.SerialNumber).First();
                            var failedresult = new BulkTokenActionResult { ManufacturerCode = bulkTokenRequest.ManufacturerCode, ModelCode = bulkTokenRequest.ModelCode, ProductCode = bulkTokenRequest.ProductCode, SerialNumber = bulkTokenRequest.SerialNumber, Error = $"An unexpected error occured whilst deleting token. {ex.Message}", RequestId = bulkTokenRequest.RequestId };
                            result.FailedBulkTokenActionResults.Add(failedresult);
                        }

                        // The processed count includes failures from the lookup phase. With 10
                        // requests and 2 not found, the first deleted token reports "3 of 10
                        // tokens processed".
                        this.OnTaskProgress(this, new ProgressEventArgs { Finished = false, Message = $"{result.BulkTokenActionResultWarnings.Count + result.FailedBulkTokenActionResults.Count + result.NumberOfSuccessfulRequests} of {request.BulkTokenRequests.Count} tokens processed", TaskReport = result});
                    }
                }
               
            }
            catch(Exception ex)
            {
                // Results collected before the exception are kept and reported, and this message
                // replaces the completion text.
                errorMessage = $"An unexpected error occured during the bulk operation. {ex.Message}";
            }

            result.NumberOfRequestWarnings = result.BulkTokenActionResultWarnings.Count;
            result.NumberOfFailedRequests = result.FailedBulkTokenActionResults.Count;
            // Processed is the sum of warnings, failures and successes. It is the same formula as
            // the progress message, so the final count matches the last progress event.
            result.NumberOfRequestsProcessed = result.BulkTokenActionResultWarnings.Count + result.FailedBulkTokenActionResults.Count + result.NumberOfSuccessfulRequests;


            // Always raised as the closing event, except after the early licence return, which
            // already sent its own Finished event.
            this.OnTaskProgress(this, new ProgressEventArgs { Finished = true, Message = errorMessage == null ? "Bulk Deletion complete" : errorMessage, TaskReport = result });
        }
    }
}
