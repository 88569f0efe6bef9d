/*
 * Handles the Azure / Entra side of FIDO token assignment for the service, and routes token
 * unassignment for every directory type. A FIDO assignment takes two calls.
 * GetAzureFidoMakeCredentialDataRequest turns Entra's credential creation options into a
 * FidoMakeCredentialRequest that carries a generated PIN. CompleteAzureFidoTokenAssignment takes
 * the FidoMakeCredentialResult sent back, registers it with Entra, emails the PIN and saves the
 * assignment and PIN records. TokenCanBeAssigned runs the same checks up front but returns a
 * result object instead of throwing, and SyncIdentitySourceFidoTokens removes local FIDO
 * assignments that Entra no longer holds. UnassignToken picks a removal path by directory type and
 * token product, and progress goes out through the shared OnTaskProgress event.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Entities.Email;
using ApplicationCore.Entities.Fido;
using ApplicationCore.Enums;
using ApplicationCore.EventArguments;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Specifications;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using ApplicationCore.Helpers;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Threading.Tasks;
using System.Transactions;

namespace ApplicationCore.Services
{
    public partial class UserTokenAssignmentService : IUserTokenAssignmentService
    {
        /// <summary>
        /// Only FIDO-type assignments are reconciled, and only in one direction: local records
        /// missing from Entra are deleted, but nothing found in Entra is added locally.
        /// </summary>
        public async Task SyncIdentitySourceFidoTokens(IdentitySourceFidoTokensSyncRequest syncRequest)
        {
            // Progress events are raised only when a handler is attached. Finished stays false
            // until the final message, so a call that throws never reports Finished = true.
            OnTaskProgress?.Invoke(this, new ProgressEventArgs() { Finished = false, Message = "Started Sync Process"});

            IdentitySource identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(syncRequest.IdentitySourceId);

            // The permission check runs before the directory type is examined, so an unauthorised
            // caller gets AuthorizationException even for a directory that could not be synced
            // anyway.
            if (!await PermissionsHelper.CanUserOperateResource(syncRequest.PermissionsClaimValue, identitySource, "CR")) { throw new AuthorizationException("You are not authorized to sync this User Directory"); }

            // FIDO Tokens can only sync with Azure AD
            if (identitySource is AzureAdIdentitySource azure)
            {
                await _asyncTokenProductRepository.ListAllAsync();

                OnTaskProgress?.Invoke(this, new ProgressEventArgs() { Finished = false, Message = "Retrieving FIDO Token Assignment Records" });

                // The query is filtered to the FidoToken product type, so OATH and other
                // assignments in the same directory are never passed to the Entra check or
                // deleted.
                IReadOnlyList<TokenAssignment> safeIdTokenAssignments = await _asyncTokenAssignmentRepository.ListAsync(new TokenAssignmentByIdentitySourceIdAndTokenProductType(azure.IdentitySourceId, TokenProductType.FidoToken));

                OnTaskProgress?.Invoke(this, new ProgressEventArgs() { Finished = false, Message = "FIDO Token Assignment Records Retrieved. Validating FIDO token Assignment records with Entra" });

                //Check all records in Entra to get validity result (which will also include the data of the assignment we found in Entra - or null if not exists)
                var fidoAssignmentCheck = await _azureADService.FidoTokenAssignmentCheck(azure, safeIdTokenAssignments.ToList());
                // Each pair holds an assignment (Item1) and whether Entra still has it (Item2).
                // For example, 5 local records of which 3 are found give tokenCount 3, and the
                // other 2 are deleted next.
                var tokenCount = fidoAssignmentCheck.Where(x => x.Item2).Count();

                //Delete Token assignments in Paws DB that don't exist in Azure
                await _asyncTokenAssignmentRepository.DeleteRangeAsync(fidoAssignmentCheck.Where(x=> !x.Item2).Select(x=>x.Item1));

                // Update Last Sync
                azure.LastFidoSync = DateTime.UtcNow;
                // LastFidoSync is set in UTC and saved only after the deletion has completed, so a
                // failed delete leaves the previous timestamp in place.
                await _asyncIdentitySourceRepository.UpdateAsync(azure);

                // The reported count is the assignments that were kept, not the ones removed.
                OnTaskProgress?.Invoke(this, new ProgressEventArgs() { Finished = true, Message = $"Token Sync Complete - {tokenCount} Tokens Synced" });
            }
            else
            {
                // Okta, Salesforce and local directories end up here, and only after the
                // permission check has passed.
                throw new ArgumentException("User Directory does not support sync");
            }
        }

        /// <summary>
        /// Runs the same validation chain as the FIDO completion path but never throws. Every
        /// failure becomes an anonymous object with Unauthorized = true and a Message, and success
        /// is { Unauthorized = false }. The checks apply to any token product; the product only
        /// changes which user operation code is checked.
        /// </summary>
        public async Task<object> TokenCanBeAssigned(TokenCanBeAssignedRequest request) 
        {
            try
            {
                IdentitySource identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(request.IdentitySourceId);
                if (identitySource == null) { throw new ArgumentException("User Directory not found"); };
                if (!(identitySource is AzureAdIdentitySource)) { throw new ArgumentException("User Directory type is not Azure"); }
                // The SKU string must have exactly three slash-separated parts. "a/b/c" passes,
                // while "a/b" or "a/b/c/d" is rejected; an empty string splits into one part and
                // is rejected too.
                if(request.SkuString.Split("/").Length != 3) {  throw new ArgumentException("Manufacturer And Sku String malformed"); }

                TokenProduct? tokenProduct = await _asyncTokenProductRepository.FirstOrDefaultAsync(new TokenProductBySkuStringSpecification(request.SkuString));
                if (tokenProduct == null) { throw new ArgumentException("Token product not found!"); }

                var tokenSpec = new TokenWithTokenConditionSpecification(identitySource.OrgId, request.SerialNumber, tokenProduct.TokenProductId);

                Token? token = await _asyncTokenRepository.FirstOrDefaultAsync(tokenSpec);
                if (token == null) { throw new ArgumentException("Token not found!"); }

                if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, token, "ASN")) { throw new AuthorizationException("You are not authorized to allocate Tokens from this Token Store"); }

                // A token with no condition counts as assignable. This ApplicationException is
                // neither of the two caught types, so the final catch replaces its text with the
                // generic message.
                if (token.TokenCondition != null && !token.TokenCondition.CanBeAssigned) { throw new ApplicationException("This token cannot be assigned as its current condition is set to " + token.TokenCondition.Name); }

                // Any existing assignment of this token in the same directory blocks it, whoever
                // holds it; assignments in other directories are not counted. The outcome is
                // returned directly rather than thrown.
                if (await _asyncTokenAssignmentRepository.CountAsync(new TokenAssignmentByIdentitySourceIdAndTokenIdSpecification(identitySource.IdentitySourceId, token.TokenId)) > 0) { return new { Unauthorized = true, Message = "Token already assigned!" }; }

                var userOperation = "ASN";

                // FIDO products require the "ASNF" operation on the target user; every other
                // product requires "ASN", the same code used for the token store check above.
                if (tokenProduct is FidoTokenProduct) { userOperation = "ASNF"; }

                // The Entra user lookup comes after all the local lookups, so a bad SKU or serial
                // fails without a remote call.
                AzureAdUser azureUser = await _azureADService.GetUserFromAzureAD((AzureAdIdentitySource)identitySource, request.Upn);

                if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, azureUser, userOperation))
                {
                    throw new AuthorizationException("You are not authorized to assgin tokens to this user");
                }

                // An AdminConsole service type checks AdminConsoleService licenses, and any other
                // service type checks RpapService licenses.
                if (await _licenseService.DoesOrganisationHaveEnoughLicenses(identitySource.OrgId, request.ServiceType == ServiceType.AdminConsole ? LicenseType.AdminConsoleService : LicenseType.RpapService, false, false) == false)
                {
                    throw new ArgumentException("Your organisation does not have enough licenses to perform this action");
                }

                return new { Unauthorized = false};
            }
            catch (ArgumentException ex)
            {
                return new { Unauthorized = true, Message = ex.Message};
            }
            catch (AuthorizationException ex)
            {
                return new { Unauthorized = true, Message = ex.Message };
            }
            catch
            {
                // Any other exception, including failures from the Entra lookup or the license
                // service, ends up with this fixed message and is not logged.
                return new { Unauthorized = true, Message = "An unexpected error occured whilst checking token assignment status" };
            }
        }

        /// <summary>
        /// First step of a FIDO assignment. It validates the directory, user, token and licenses,
        /// then reshapes Entra's creation options into a make-credential request with a generated
        /// PIN. Unlike TokenCanBeAssigned, failures are thrown, and the user lookup and "ASNF"
        /// check run before the token lookups. Nothing is written to the repositories here.
        /// </summary>
        public async Task<FidoMakeCredentialRequest> GetAzureFidoMakeCredentialDataRequest(AzureAdGetFidoMakeCredentialDataRequest request)
        {
            IdentitySource identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(request.IdentitySourceId);
            if (identitySource == null) { throw new ArgumentException("User Directory not found"); };
            if (!(identitySource is AzureAdIdentitySource)) { throw new ArgumentException("User Directory type is not Azure"); }

            AzureAdUser azureUser = await _azureADService.GetUserFromAzureAD((AzureAdIdentitySource)identitySource, request.Upn);

            if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, azureUser, "ASNF")) 
            { 
                throw new AuthorizationException("You are not authorized to assgin tokens to this user"); 
            }

            TokenProduct? tokenProduct = await _asyncTokenProductRepository.FirstOrDefaultAsync(new TokenProductBySkuStringSpecification(request.SkuString));
            if (tokenProduct == null) { throw new ArgumentException("Token product not found!"); }

            var tokenSpec = new TokenFilterSpecification(identitySource.OrgId, request.SerialNumber, tokenProduct.TokenProductId);

            Token? token = await _asyncTokenRepository.FirstOrDefaultAsync(tokenSpec);
            if (token == null) { throw new ArgumentException("Token not found!"); }

            if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, token, "ASN")) { throw new AuthorizationException("You are not authorized to allocate Tokens from this Token Store"); }

            // Thrown as AuthorizationException, so callers see the same exception type as for a
            // permission failure.
            if (await _asyncTokenAssignmentRepository.CountAsync(new TokenAssignmentByIdentitySourceIdAndTokenIdSpecification(identitySource.IdentitySourceId, token.TokenId)) > 0) { throw new AuthorizationException("Token already assigned!"); }

            if (await _licenseService.DoesOrganisationHaveEnoughLicenses(identitySource.OrgId, request.ServiceType == ServiceType.AdminConsole ? LicenseType.AdminConsoleService : LicenseType.RpapService, false, false) == false)
            {
                throw new ArgumentException("Your organisation does not have enough licenses to perform this action");
            }

            // Creation options are requested only after every local and license check has passed,
            // and they are keyed by the user's Entra object id.
            var makeCredentialOptions = await _azureADService.GetUserFidoCreationOptions(((AzureAdIdentitySource)identitySource), azureUser.Id);

            //Process Extensions
            Dictionary<FidoExtensions, string> extensions = new Dictionary<FidoExtensions, string>();

            //HMAC Extension
            if (makeCredentialOptions.PublicKey.Extensions.ContainsKey("hmacCreateSecret"))
            {
                // When hmacCreateSecret is true, HmacSecret is added with a null value; when it is
                // absent or false, the extension is left out.
                if (makeCredentialOptions.PublicKey.Extensions["hmacCreateSecret"].GetBoolean())
                {
                    extensions.Add(FidoExtensions.HmacSecret, null);
                }
            }

            // credentialProtectionPolicy is read only when enforcement is true; if enforcement is
            // false, the policy value is ignored even when present.
            if (makeCredentialOptions.PublicKey.Extensions.ContainsKey("enforceCredentialProtectionPolicy"))
            {
                if (makeCredentialOptions.PublicKey.Extensions["enforceCredentialProtectionPolicy"].GetBoolean())
                {
                    //webauthnString
                    var webAuthLevel = makeCredentialOptions.PublicKey.Extensions["credentialProtectionPolicy"].GetString();
                    
                    // The WebAuthn policy string is converted by
                    // GetCredProtectPolicyFromWebAuthnString, and the extension stores the text
                    // form of that result.
                    extensions.Add(FidoExtensions.CredentialProtection, GetCredProtectPolicyFromWebAuthnString(webAuthLevel).ToString());
                }
            }

            // ClientData holds the UTF-8 bytes of the JSON built around Entra's challenge.
            // CompleteAzureFidoTokenAssignment decodes the returned ClientData with UTF-8 before
            // forwarding it, so both sides must keep the same encoding. The RP id and name are
            // copied unchanged from Entra.
            var fidoRequest = new FidoMakeCredentialRequest()
            {
                ClientData = Encoding.UTF8.GetBytes(GetEntraFidoClientDataJson(makeCredentialOptions.PublicKey.Challenge)),
                Extensions = extensions,
                FidoRelyingParty = new FidoRelyingParty()
                {
                    Id = makeCredentialOptions.PublicKey.Rp.Id,
                    Name = makeCredentialOptions.PublicKey.Rp.Name
                },
                FidoUser = new FidoUser()
                {
                    DisplayName = makeCredentialOptions.PublicKey.User.DisplayName,
                    Id = Base64UrlEncoder.DecodeBytes(makeCredentialOptions.PublicKey.User.Id), // This should be decoded to bytes
                    Name = makeCredentialOptions.PublicKey.User.Name
                },
                FidoKeyType = FidoKeyType.ECDSA,
                ResidentKey = true, //this should be true so that when auth as passwordless (discoverable) it has access to the credential
                UserVerificationRequired = true, //This should always be true when Resident Key is set to true
                Timeout = 0
            };

            // The FIDO token policy is found by the Entra user's OrgId and controls how
            // GenerateRandomFidoPin builds the PIN.
            var fidoTokenPolicy = await _asyncFidoTokenPolicyRepository.FirstAsync(new FidoTokenPolicyByOrgIdSpecification(azureUser.OrgId));

            // The PIN travels only inside the returned request. It reaches the database only if
            // the completion call sends it back in FidoMakeCredentialResult.Pin.
            fidoRequest.Pin = GenerateRandomFidoPin(fidoTokenPolicy);

            //Return
            return fidoRequest;
        }

        /// <summary>
        /// Second step of a FIDO assignment. It repeats the directory, user, token, condition and
        /// duplicate checks because nothing from the first step is kept. Order matters: the
        /// credential is registered in Entra, then the PIN is emailed, then the records are saved,
        /// and only the save step is guarded by a catch.
        /// </summary>
        public async Task CompleteAzureFidoTokenAssignment(AzureAdFidoTokenAssignmentRequest request)
        {
            IdentitySource identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(request.IdentitySourceId);

            if (identitySource == null) { throw new ArgumentException("User Directory not found"); };
            if (!(identitySource is AzureAdIdentitySource)) { throw new ArgumentException("User Directory type is not Azure"); }

            AzureAdUser adUser = await _azureADService.GetUserFromAzureAD((AzureAdIdentitySource)identitySource, request.Upn);


            if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, adUser, "ASNF"))
            {
                throw new AuthorizationException("You are not authorized to assgin tokens to this user");
            }

            // The product and token are identified from the SkuString and SerialNumber inside
            // FidoMakeCredentialResult; no three-part SKU format check is made here.
            TokenProduct? tokenProduct = await _asyncTokenProductRepository.FirstOrDefaultAsync(new TokenProductBySkuStringSpecification(request.FidoMakeCredentialResult.SkuString));
            if (tokenProduct == null) { throw new ArgumentException("Token product not found!"); }

            var tokenSpec = new TokenWithTokenConditionSpecification(identitySource.OrgId, request.FidoMakeCredentialResult.SerialNumber, tokenProduct.TokenProductId);

            Token? token = await _asyncTokenRepository.FirstOrDefaultAsync(tokenSpec);
            if (token == null) { throw new ArgumentException("Token not found!"); }

            if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, token, "ASN")) { throw new AuthorizationException("You are not authorized to allocate Tokens from this Token Store"); }

            if(token.TokenCondition != null && !token.TokenCondition.CanBeAssigned) { throw new ApplicationException("This token cannot be assigned as its current condition is set to " + token.TokenCondition.Name); }

            if (await _asyncTokenAssignmentRepository.CountAsync(new TokenAssignmentByIdentitySourceIdAndTokenIdSpecification(identitySource.IdentitySourceId, token.TokenId)) > 0) { throw new AuthorizationException("Token already assigned!"); }

            // The returned credentialId becomes the assignment's ExternalTokenId, which
            // UnassignFidoTokenFromAdUser later uses as the authentication method id to delete. A
            // null serial number is passed as an empty string.
            string credentialId = await _azureADService.AssignFidoToken((AzureAdIdentitySource)identitySource, request.Upn, request.FidoMakeCredentialResult.AuthDataCborBytes, request.FidoMakeCredentialResult.Signature, request.FidoMakeCredentialResult.ArrayOfAttestationCeritifcateBytes, Encoding.UTF8.GetString(request.FidoMakeCredentialResult.ClientData), token.SerialNumber ?? "");

            //Send Email With Pin Details
            var email = new EmailMessage();
            // The name, UPN and PIN are HTML-encoded before they go into the markup; a null Pin
            // appears as nothing in the message.
            email.Content = $"<!DOCTYPE html><html><p>Dear {WebUtility.HtmlEncode(request.EmailNameForFidoPin)},</p>" +
                $"<p>A Fido Token has been assigned to your account ({WebUtility.HtmlEncode(request.Upn)}). Please find your Pin below</p>" +
                $"<p>Pin: {WebUtility.HtmlEncode(request.FidoMakeCredentialResult.Pin?.ToString())}</p>";
            email.Subject = "SafeID Token Service - FIDO Pin";
            email.ToAddresses.Add(new EmailAddress() { Address = request.EmailForFidoPin, Name = request.EmailNameForFidoPin });
            // The email is sent after the Entra registration and before any save, so if sending
            // throws, the credential stays registered in Entra with no assignment or PIN record.
            await _emailService.Send(email, identitySource.OrgId);

            // Save record to database
            try
            {
                // The assignment is marked Activated at once. AlternativeAssignmentProcess = false
                // is the flag UnassignToken reads to choose a path for OATH products.
                var assignment = await _asyncTokenAssignmentRepository.AddAsync(new TokenAssignment()
                {
                    TokenId = token.TokenId,
                    IdentitySourceId = identitySource.IdentitySourceId,
                    IdentitySourceUserUuid = adUser.Id,
                    Activated = true,
                    OrgId = identitySource.OrgId,
                    ExternalTokenId = credentialId,
                    TokenProductType = TokenProductType.FidoToken,
                    AlternativeAssignmentProcess = false
                });

                // The PIN record is linked to the assignment returned by AddAsync. Its deletion
                // due date is 30 days after now; for example, a record created at 09:00 UTC on day
                // 0 is due at 09:00 UTC on day 30.
                await _asyncFidoTokenAssignmentPinRepository.AddAsync(new FidoTokenAssignmentPin() { 
                    Created = DateTime.UtcNow,
                    Pin = request.FidoMakeCredentialResult.Pin,
                    PinRecordDeletionDueDate = DateTime.UtcNow.AddDays(30),
                    TokenAssignment = assignment
                });
            }
            catch(Exception ex)
            {
                // Save failures are logged and not rethrown, so the caller sees success even when
                // no local record exists. A later sync would not recreate it, because sync only
                // deletes records.
                _logger.LogError(ex, "An error occured whilst saving Token Assignment db record");
            }
        }

        /// <summary>
        /// Works in two modes. With TokenAssignmentId, the Entra user and method ids come from the
        /// stored assignment. Without it, the request's AzureUserId and AzureTokenId are used and a
        /// matching local record is searched for, which may not exist.
        /// </summary>
        public async Task UnassignFidoTokenFromAdUser(AzureAdFidoTokenUnassignmentRequest request)
        {
            TokenAssignment? tokenAssignment = null;

            var azureUserId = request.AzureUserId;
            var azureTokenId = request.AzureTokenId;

            var base_identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(request.IdentitySourceId);
            // The directory is cast directly, so a non-Azure directory throws
            // InvalidCastException.
            var identitySource = (AzureAdIdentitySource)base_identitySource;

            if (request.TokenAssignmentId.HasValue)
            {
                tokenAssignment = await _asyncTokenAssignmentRepository.GetByIdAsync(request.TokenAssignmentId.Value);

                azureUserId = tokenAssignment.IdentitySourceUserUuid;
                azureTokenId = tokenAssignment.ExternalTokenId;
            }

            if (!request.TokenAssignmentId.HasValue)
            {
                // The record is matched by directory, user id and external method id. If none is
                // found, the Entra method is still deleted and there is nothing local to remove.
                tokenAssignment = await _asyncTokenAssignmentRepository.FirstOrDefaultAsync(new TokenAssignmentByIdentitySourceIdAndUserUuidAndExternalTokenIdSpecification(identitySource.IdentitySourceId, request.AzureUserId, request.AzureTokenId));
            }
            
            // The Entra method is deleted before the local record and carries the caller's
            // permissions claim. If this call throws, the local assignment is left in place.
            await _azureUserAuthenticationMethodsService.DeleteFido2AuthenticationMethod(new AzureAdDeleteFidoTokenRequest(request.ServiceType, request.NameOfUserMakingRequest, request.UserIdMakingRequest) { AuthenticationMethodId = azureTokenId, AzureAdIdentitySource = identitySource, AzureUserId = azureUserId, PermissionsClaimValue = request.PermissionsClaimValue});

            if (tokenAssignment != null)
            {
                try
                {
                    // Delete errors are logged and not rethrown, so the Entra method can be gone
                    // while the local record remains.
                    await _asyncTokenAssignmentRepository.DeleteAsync(tokenAssignment);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error occured whilst deleting assignment DB record");
                }
            }
        }

        /// <summary>
        /// Entry point for unassigning any token by its assignment id. It loads the assignment and
        /// its directory, then picks a path by directory type and, for Azure, by token product. An
        /// unlisted directory type or product throws NotSupportedException.
        /// </summary>
        public async Task UnassignToken(TokenUnassignmentRequest unassignmentRequest)
        {
            var tokenAssignment = await _asyncTokenAssignmentRepository.GetByIdAsync(unassignmentRequest.TokenAssingmentId);
            var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(tokenAssignment.IdentitySourceId);

            switch (identitySource)
            {
                case AzureAdIdentitySource azure:
                    //Get Token and TokenProduct using Token Assignment
                    var token = await _asyncTokenRepository.SingleAsync(new TokenWithTokenProductSpecification(tokenAssignment.TokenId));
                    // The product comes from the token loaded with its TokenProduct, and its
                    // runtime type selects the branch below.
                    var tokenProduct = token.TokenProduct;

                    switch (tokenProduct)
                    {
                        case OathOtpTokenProduct:
                            // AlternativeAssignmentProcess decides between the standard Azure OATH
                            // unassignment and deleting a software OATH method identified by the
                            // assignment's ExternalTokenId.
                            if (!tokenAssignment.AlternativeAssignmentProcess)
                            {
                                var request = new AzureAdTokenUnassignmentRequest(unassignmentRequest.ServiceType, unassignmentRequest.NameOfUserMakingRequest, unassignmentRequest.UserIdMakingRequest, unassignmentRequest.AzureKeyVaultId);

                                request.IdentitySourceId = azure.IdentitySourceId;
                                request.RequestId = unassignmentRequest.RequestId;
                                request.PermissionsClaimValue = unassignmentRequest.PermissionsClaimValue;
                                request.OrgId = azure.OrgId;
                                request.RemoveTokenFromSafeIdApp = unassignmentRequest.RemoveTokenFromSafeIdApp;
                                request.Token = token;
                                request.TokenAssignment = tokenAssignment;
                                request.AzureAdIdentitySource = azure;

                                await UnassignTokenFromAzureAdUser(request);
                            }
                            else
                            {
                                await DeleteAzureSoftwareOathToken(new AzureDeleteSoftwareOathTokenRequest(unassignmentRequest.ServiceType, unassignmentRequest.NameOfUserMakingRequest, unassignmentRequest.UserIdMakingRequest, unassignmentRequest.AzureKeyVaultId)
                                {
                                    IdentitySourceId = azure.IdentitySourceId,
                                    RequestId = unassignmentRequest.RequestId,
                                    PermissionsClaimValue = unassignmentRequest.PermissionsClaimValue,
                                    TokenAssignment = tokenAssignment,
                                    AzureUserId = tokenAssignment.IdentitySourceUserUuid,
                                    SoftwareOathTokenAuthenticationMethodId = tokenAssignment.ExternalTokenId,
                                    OrgId = azure.OrgId
                                });
                            }
                            break;
                        case FidoTokenProduct:
                            try
                            {
                                // A new GUID is used as the RequestId instead of the incoming one.
                                // The assignment id is passed so the Entra user and method ids are
                                // taken from the stored record.
                                await UnassignFidoTokenFromAdUser(new AzureAdFidoTokenUnassignmentRequest(unassignmentRequest.ServiceType, unassignmentRequest.NameOfUserMakingRequest, unassignmentRequest.UserIdMakingRequest, unassignmentRequest.AzureKeyVaultId) { IdentitySourceId = tokenAssignment.IdentitySourceId, PermissionsClaimValue = unassignmentRequest.PermissionsClaimValue, RequestId = Guid.NewGuid().ToString(), TokenAssignmentId = unassignmentRequest.TokenAssingmentId });
                                OnTaskProgress?.Invoke(this, new ProgressEventArgs() { Finished = true, Message = "Token Unassignment Complete" });
                            }
                            catch (AuthorizationException)
                            {
                                // Only AuthorizationException is turned into a finished progress
                                // message; any other exception from the FIDO removal propagates to
                                // the caller.
                                OnTaskProgress?.Invoke(this, new ProgressEventArgs() { Finished = true, Message = "You are not authorized to unassign Fido Tokens from this user" });
                            }
                            break;
                        // These three product types share the same UnassignRalmefenToken path.
                        case GridCardTokenProduct:
                        case DeviceFingerprintTokenProduct:
                        case RfidTokenProduct:
                            await UnassignRalmefenToken(new RalmefenTokenUnassignmentRequest(unassignmentRequest.ServiceType, unassignmentRequest.NameOfUserMakingRequest, unassignmentRequest.UserIdMakingRequest)
                            {
                                IdentitySourceId = azure.IdentitySourceId,
                                RequestId = unassignmentRequest.RequestId,
                                PermissionsClaimValue = unassignmentRequest.PermissionsClaimValue,
                                OrgId = azure.OrgId,
                                Token = token,
                                TokenAssignment = tokenAssignment,
                                AzureAdIdentitySource = azure
                            });
                            break;
                        default:
                            throw new NotSupportedException();
                    }
                    break;
                case OktaIdentitySource okta:
                    var userTokens = await _oktaService.GetOktaUserTokens(okta, tokenAssignment.IdentitySourceUserUuid);
                    // FirstOrDefault gives null when no factor has the stored ExternalTokenId, and
                    // `is OktaFactor` is false for null. In that case only the local record is
                    // deleted and no Okta call is made.
                    if (userTokens.FirstOrDefault(x => x.Id == tokenAssignment.ExternalTokenId) is OktaFactor)
                    {
                        var oktaRequest = new OktaTokenUnassignmentRequest(unassignmentRequest.ServiceType, unassignmentRequest.NameOfUserMakingRequest, unassignmentRequest.UserIdMakingRequest);

                        oktaRequest.IdentitySourceId = okta.IdentitySourceId;
                        oktaRequest.RequestId = unassignmentRequest.RequestId;
                        oktaRequest.PermissionsClaimValue = unassignmentRequest.PermissionsClaimValue;
                        oktaRequest.OrgId = okta.OrgId;
                        oktaRequest.RemoveTokenFromSafeIdApp = unassignmentRequest.RemoveTokenFromSafeIdApp;
                        oktaRequest.OktaUserId = tokenAssignment.IdentitySourceUserUuid;
                        oktaRequest.OktaTokenId = tokenAssignment.ExternalTokenId;

                        await UnassignTokenFromOktaUser(oktaRequest);
                    }
                    else
                    {
                        // This path reports completion itself.
                        await _asyncTokenAssignmentRepository.DeleteAsync(tokenAssignment);
                        OnTaskProgress?.Invoke(this, new ProgressEventArgs() { Finished = true, Message = "Token Unassignment Complete" });
                    }
                    break;
                case SalesForceIdentitySource salesforce:
                    var salesForceTokens = await _salesForceService.GetSalesForceTokensByUserId(salesforce, tokenAssignment.IdentitySourceUserUuid);
                    var tokenFound = salesForceTokens.FirstOrDefault(x => x.Id == tokenAssignment.ExternalTokenId);

                    // Same pattern as Okta: call Salesforce only if the stored token id is still
                    // among the user's tokens; otherwise just drop the local record.
                    if (tokenFound != null)
                    {
                        var salesForceRequest = new SalesForceTokenUnassignmentRequest(unassignmentRequest.ServiceType, unassignmentRequest.NameOfUserMakingRequest, unassignmentRequest.UserIdMakingRequest);

                        salesForceRequest.IdentitySourceId = salesforce.IdentitySourceId;
                        salesForceRequest.RequestId = unassignmentRequest.RequestId;
                        salesForceRequest.PermissionsClaimValue = unassignmentRequest.PermissionsClaimValue;
                        salesForceRequest.OrgId = salesforce.OrgId;
                        salesForceRequest.RemoveTokenFromSafeIdApp = unassignmentRequest.RemoveTokenFromSafeIdApp;
                        salesForceRequest.SalesForceUserId = tokenAssignment.IdentitySourceUserUuid;
                        salesForceRequest.SalesForceTokenId = tokenAssignment.ExternalTokenId;

                        await UnassignTokenFromSalesForceUser(salesForceRequest);
                    }
                    else
                    {
                        await _asyncTokenAssignmentRepository.DeleteAsync(tokenAssignment);
                        OnTaskProgress?.Invoke(this, new ProgressEventArgs() { Finished = true, Message = "Token Unassignment Complete" });
                    }
                    break;
                case LocalIdentitySource local:
                    // Local users are identified by TokenId and a numeric UserId. int.Parse throws
                    // FormatException if IdentitySourceUserUuid is not a valid integer.
                    await UnassignTokenFromUser(new OperatorTokenUnassignmentRequest(unassignmentRequest.ServiceType, unassignmentRequest.NameOfUserMakingRequest, unassignmentRequest.UserIdMakingRequest)
                    {
                        PermissionsClaimValue = unassignmentRequest.PermissionsClaimValue,
                        RequestId = unassignmentRequest.RequestId,
                        TokenId = tokenAssignment.TokenId,
                        UserId = int.Parse(tokenAssignment.IdentitySourceUserUuid)
                    });
                    break;
                default:
                    throw new NotSupportedException();
            }
        }
    }
}
