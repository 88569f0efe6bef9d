/*
 * Assigns and unassigns OATH tokens for Okta users, builds a QR code image for a token already
 * assigned in Azure AD, and merges a user's Okta factors with the locally stored token assignment
 * records. The public operations report progress through OnTaskProgress events and end with one
 * event whose Finished flag is true. Exceptions are caught inside each operation and turned into
 * an error event instead of reaching the caller, and the two Okta operations also write the
 * outcome to the activity log. The remote identity service is always changed before the local
 * TokenAssignment record, and failures while writing that record are only logged, so the two
 * stores can drift apart. GetOktaUserTokens later removes local OATH records that no longer have a
 * matching Okta factor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ApplicationCore.EventArguments;
using ApplicationCore.Enums;
using ApplicationCore.Exceptions;
using ApplicationCore.Interfaces;
using ApplicationCore.Results;
using ApplicationCore.Specifications;
using ApplicationCore.Entities;
using ApplicationCore.Entities.Email;
using ApplicationCore.Authorization;
using Ardalis.Specification;
using QRCoder;
using Microsoft.Extensions.Logging;
using ApplicationCore.Requests;

namespace ApplicationCore.Services
{
    public partial class UserTokenAssignmentService : IUserTokenAssignmentService
    {
        /// <summary>
        /// Produces the QR code as a base64 string and hands it back only as TaskReport on the
        /// final progress event, not as a return value. It loads the Azure AD user, then the policy
        /// and organisation for that user's OrgId, checks the "CQR" permission against the user,
        /// loads the local OATH token and confirms that Azure still holds the matching software
        /// OATH method. Any exception, including the authorization ones thrown here, ends in one
        /// Error event.
        /// </summary>
        private async Task GenerateAdSoftwareOathTokenQrCode(AzureAdIdentitySource azureAdIdentitySource, string permissionsClaimValue, TokenAssignment tokenAssignment)
        {
            OnTaskProgress(this, new ProgressEventArgs { Finished = false, Message = "Started SafeID QR Code Generation Process" });

            try
            {
                var adUser = await _azureADService.GetUserFromAzureById(azureAdIdentitySource, tokenAssignment.IdentitySourceUserUuid);

                if (adUser == null)
                {
                    throw new AuthorizationException("Ad user not found");
                }

                // The policy and the organisation are looked up by the AD user's OrgId, so they
                // come from the token owner's organisation rather than from anything in the
                // caller's request.
                var otpTokenPolicyByOrgIdSpecification = new OtpTokenPolicyByOrgIdSpecification(adUser.OrgId);
                var otpTokenPolicy = await _asyncOtpTokenPolicyRepository.FirstAsync(otpTokenPolicyByOrgIdSpecification);

                var organisation = await _asyncOrganisationRepository.GetByIdAsync(adUser.OrgId);

                if (!await PermissionsHelper.CanUserOperateResource(permissionsClaimValue, adUser, "CQR"))
                {
                    throw new AuthorizationException("You are not authorized to create QR Codes for this user");
                }

                var oathOtpToken = await _oathTokenRepository.GetOathOtpTokenWithTokenProduct(tokenAssignment.TokenId);

                OnTaskProgress(this, new ProgressEventArgs { Finished = false, Message = "Token Found" });



                var externalToken = await _azureUserAuthenticationMethodsService.GetAzureSoftwareOathAuthenticationMethod(azureAdIdentitySource, tokenAssignment.IdentitySourceUserUuid, tokenAssignment.ExternalTokenId);

                // If Azure no longer has the method, the stale local assignment record is deleted
                // before failing, so later lookups no longer offer a QR code for it.
                if (externalToken == null)
                {
                    await _asyncTokenAssignmentRepository.DeleteAsync(tokenAssignment);
                    throw new ArgumentException("Token not assigned to user in Azure");
                }

                OnTaskProgress(this, new ProgressEventArgs { Finished = false, Message = "Generating SafeID QR Code" });

                // adUser.Upn is passed for two separate arguments of the QR builder.
                var result = _safeIdService.GetQrCodeImageBase64String(oathOtpToken, (OathOtpTokenProduct)oathOtpToken.TokenProduct, organisation, adUser.Upn, otpTokenPolicy, adUser.Upn);

                // Callers must read the image from TaskReport on this Finished event; the earlier
                // events carry only status text.
                OnTaskProgress(this, new ProgressEventArgs { Finished = true, Message = "SafeID QR Code Generated", TaskReport = result });
            }
            catch (Exception ex)
            {
                // Unlike the Okta operations, this path writes nothing to the activity log on
                // failure.
                OnTaskProgress(this, new ProgressEventArgs { Finished = true, Message = "Error: " + ex.Message, Error = true });
            }
        }

        /// <summary>
        /// Builds the recipient for an AD user and throws when Mail is null. An empty Mail string
        /// is not rejected here. With GivenName "Ann" and Surname "Lee" the name is "Ann Lee". A
        /// blank Surname gives just "Ann", and a null GivenName falls back to DisplayName.
        /// </summary>
        private EmailAddress GetEmailAddressFromAdUser(AzureAdUser adUser)
        {
            var bob = new EmailAddress();

            if (adUser.Mail == null)
            {
                throw new ArgumentException("No email address found for AD User");
            }

            bob.Address = adUser.Mail;

            if (adUser.GivenName != null)
            {
                bob.Name = adUser.GivenName + (string.IsNullOrWhiteSpace(adUser.Surname) ? "" : " " + adUser.Surname);
            }
            else
            {
                bob.Name = adUser.DisplayName;
            }


            return bob;
        }

        /// <summary>
        /// Removes a token from an Okta user in Okta, then deletes the local assignment record and,
        /// if the request asks for it, removes the token from the apps through _safeIdService. The
        /// license check, permission checks and the Okta call can each abort the whole operation.
        /// Problems after Okta has succeeded only add text to the final message.
        /// </summary>
        public async Task UnassignTokenFromOktaUser(OktaTokenUnassignmentRequest oktaTokenUnassignmentRequest)
        {
            OnTaskProgress(this, new ProgressEventArgs { Finished = false, Message = "Started Unassignment Process" });

            try
            {
                // A license check runs even for unassignment. ServiceType.AdminConsole selects
                // AdminConsoleOathAssignmentToken, and any other service type selects
                // EndUserServiceOathAssignmentToken.
                if (!await _licenseService.DoesOrganisationHaveEnoughLicenses(oktaTokenUnassignmentRequest.OrgId, oktaTokenUnassignmentRequest.ServiceType == ServiceType.AdminConsole ? LicenseType.AdminConsoleOathAssignmentToken : LicenseType.EndUserServiceOathAssignmentToken, false, false))
                {
                    throw new LicenseException();
                }

                // The cast throws InvalidCastException when the id names a non-Okta identity
                // source, and the general catch below reports that exception.
                var identitySource = (OktaIdentitySource) await _asyncIdentitySourceRepository.GetByIdAsync(oktaTokenUnassignmentRequest.IdentitySourceId);
                var oktaUser = await _oktaService.GetOktaUser(identitySource, oktaTokenUnassignmentRequest.OktaUserId);

                // The "USN" permission is checked against the Okta user, so the caller's claim
                // must cover the user's directory.
                if (!await PermissionsHelper.CanUserOperateResource(oktaTokenUnassignmentRequest.PermissionsClaimValue, oktaUser, "USN"))
                {
                    throw new AuthorizationException("You are not authorized to unassign Tokens from this user");
                }

                // tokenId stays null unless a local assignment record is found, and that null is
                // what skips the app-removal step further down.
                int? tokenId = null;

                OnTaskProgress(this, new ProgressEventArgs { Finished = false, Message = "Token Unassigment in Okta Started" });

                // Okta is changed first. If Okta reports an error, the exception is thrown before
                // any local record is touched.
                var tokenUnassignmentResult = await _oktaService.UnassignOktaUserToken(identitySource, oktaTokenUnassignmentRequest.OktaUserId, oktaTokenUnassignmentRequest.OktaTokenId);

                if (tokenUnassignmentResult.Error)
                {
                    throw new ApplicationException(tokenUnassignmentResult.ErrorMessage);
                }

                // The lookup uses oktaUser.Id as returned by Okta together with the external token
                // id. A factor with no local record is simply unassigned in Okta with nothing to
                // delete.
                var tokenAssignment = await _asyncTokenAssignmentRepository.FirstOrDefaultAsync(new TokenAssignmentByIdentitySourceIdAndUserUuidAndExternalTokenIdSpecification(identitySource.IdentitySourceId, oktaUser.Id, oktaTokenUnassignmentRequest.OktaTokenId));

                if (tokenAssignment != null)
                {
                    // tokenId is captured before the delete, so a failed delete is only logged and
                    // app removal is still attempted.
                    try
                    {
                        tokenId = tokenAssignment.TokenId;
                        await _asyncTokenAssignmentRepository.DeleteAsync(tokenAssignment);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error occured whilst deleting token assignment record");
                    }
                }

                string safeIdTokenRemovalErrorMessage = "";

                // App removal needs both the request flag and a local record. A second permission,
                // "RAT", is checked for it, and a missing permission only produces a message
                // instead of failing the whole operation.
                if (oktaTokenUnassignmentRequest.RemoveTokenFromSafeIdApp && tokenId != null)
                {
                    if (await PermissionsHelper.CanUserOperateResource(oktaTokenUnassignmentRequest.PermissionsClaimValue, oktaUser, "RAT"))
                    {
                        try
                        {
                            if (tokenId != null)
                            {

                                var organisation = await _asyncOrganisationRepository.GetByIdAsync(oktaTokenUnassignmentRequest.OrgId);
                                // The token is identified to the app service by the Okta user id
                                // from the request and the local TokenId.
                                await _safeIdService.RemoveTokenFromAllAppsInSafeIdAppService(organisation, oktaTokenUnassignmentRequest.OktaUserId, (int)tokenId);
                            }
                            else
                            {
                                safeIdTokenRemovalErrorMessage += "Cannot remove token from app service that is not in STS<br>";
                            }
                        }
                        catch (Exception ex)
                        {
                            // Removal failures are appended as text with a "<br>" separator, so
                            // the operation still finishes as a success.
                            safeIdTokenRemovalErrorMessage += "An error occured whilst removing token from SafeID App Service. " + ex.Message + "<br>";
                        }
                    }
                    else
                    {
                        safeIdTokenRemovalErrorMessage = "Unable to send SafeID Token QR Code as you do not have permission to do so for users from this User Directory<br>";
                    }
                }

                // The success entry records the Okta login as the target user. The failure entries
                // below use the raw OktaUserId, because oktaUser may not have been loaded yet.
                await _activityLogService.Log(oktaTokenUnassignmentRequest.OrgId, oktaTokenUnassignmentRequest.NameOfUserMakingRequest, oktaUser.Profile.Login, oktaTokenUnassignmentRequest.IdentitySourceId, oktaTokenUnassignmentRequest.ServiceType, $"Token {oktaTokenUnassignmentRequest.OktaTokenId} unassigned from user {oktaUser.Profile.Login}", ErrorType.Success, ActivityType.UnassignToken);

                // The result message is an HTML fragment. Any app-removal warnings follow the
                // completion text after a "<br>".
                OnTaskProgress(this, new ProgressEventArgs { Finished = true, Message = "Token Unassignment Complete<br>" + safeIdTokenRemovalErrorMessage });
            }
            catch (LicenseException ex)
            {
                // A license failure is logged as InsufficientLicensesError, and its message is
                // shown without the "Error: " prefix used by the general catch.
                await _activityLogService.Log(oktaTokenUnassignmentRequest.OrgId, oktaTokenUnassignmentRequest.NameOfUserMakingRequest, oktaTokenUnassignmentRequest.OktaUserId, oktaTokenUnassignmentRequest.IdentitySourceId, oktaTokenUnassignmentRequest.ServiceType, $"Token {oktaTokenUnassignmentRequest.OktaTokenId} was not unassigned from user {oktaTokenUnassignmentRequest.OktaUserId}. {ex.Message}", ErrorType.InsufficientLicensesError, ActivityType.UnassignToken);
                OnTaskProgress(this, new ProgressEventArgs { Finished = true, Message = ex.Message, Error = true });
            }
            catch (Exception ex)
            {
                // Every other failure gets its ErrorType from GetErrorTypeFromException.
                await _activityLogService.Log(oktaTokenUnassignmentRequest.OrgId, oktaTokenUnassignmentRequest.NameOfUserMakingRequest, oktaTokenUnassignmentRequest.OktaUserId, oktaTokenUnassignmentRequest.IdentitySourceId, oktaTokenUnassignmentRequest.ServiceType, $"Token {oktaTokenUnassignmentRequest.OktaTokenId} was not unassigned from user {oktaTokenUnassignmentRequest.OktaUserId}. {ex.Message}", GetErrorTypeFromException(ex), ActivityType.UnassignToken);
                OnTaskProgress(this, new ProgressEventArgs { Finished = true, Message = "Error: " + ex.Message, Error = true });
            }
        }

        /// <summary>
        /// Finds a local token by id, by serial number or by asset number, checks permissions and
        /// the token's condition, optionally verifies an OTP, and assigns the token to the Okta
        /// user. It then stores a TokenAssignment record and optionally delivers the token by QR
        /// email and/or app push. Steps after the Okta assignment succeeds only add warnings to the
        /// final message.
        /// </summary>
        public async Task AssignTokenToOktaUser(OktaTokenAssignmentRequest oktaTokenAssignmentRequest)
        {

            OnTaskProgress(this, new ProgressEventArgs { Finished = false, Message = "Started Assignment Process" });

            // Declared outside the inner try so that the value set while finding the token is
            // still in scope for the OATH lookup later on.
            int? tokenId = null;

            try
            {
                if (!await _licenseService.DoesOrganisationHaveEnoughLicenses(oktaTokenAssignmentRequest.OrgId, oktaTokenAssignmentRequest.ServiceType == ServiceType.AdminConsole ? LicenseType.AdminConsoleOathAssignmentToken : LicenseType.EndUserServiceOathAssignmentToken, false, false))
                {
                    throw new LicenseException();
                }

                // The policy stays null when the install type is None. Every later use of
                // otpTokenPolicy sits behind the same "not None" test.
                OtpTokenPolicy otpTokenPolicy = null;

                if (oktaTokenAssignmentRequest.SafeIdTokenInstallType != SafeIdTokenInstallType.None)
                {
                    var otpTokenPolicyByOrgIdSpecification = new OtpTokenPolicyByOrgIdSpecification(oktaTokenAssignmentRequest.OrgId);
                    otpTokenPolicy = await _asyncOtpTokenPolicyRepository.FirstAsync(otpTokenPolicyByOrgIdSpecification);



                    // An email address and a name are required whenever a QR code will be emailed,
                    // or when an app install uses an encrypted QR code. For example, SafeIdApp
                    // with QREncrypted false needs neither. The check runs before any token or
                    // user lookup.
                    if (oktaTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCodeAndSafeIdApp || oktaTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCode || (oktaTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.SafeIdApp && otpTokenPolicy.QREncrypted))
                    {
                        if (string.IsNullOrWhiteSpace(oktaTokenAssignmentRequest.Email) || string.IsNullOrWhiteSpace(oktaTokenAssignmentRequest.EmailName))
                        {
                            throw new ArgumentException("Email and/or name was not provided for SafeID Token Email!");
                        }
                    }
                    
                }

                var identitySourceWithTokenProfilesSpecification = new IdentitySourceWithTokenProfilesSpecification(oktaTokenAssignmentRequest.IdentitySourceId);

                // The identity source is loaded without a type check and is later cast to
                // OktaIdentitySource for the user lookup and for the assignment.
                var identitySource = await _asyncIdentitySourceRepository.SingleAsync(identitySourceWithTokenProfilesSpecification);

                try
                {
                    OnTaskProgress(this, new ProgressEventArgs { Finished = false, Message = "Looking for Token" });

                    Token token;

                    // Any InvalidOperationException raised in this block is rethrown as "Token not
                    // found!". That includes .Value on a null TokenId or TokenProductId, because
                    // reading .Value on an empty Nullable throws InvalidOperationException.
                    switch (oktaTokenAssignmentRequest.TokenIdentifierType)
                    {
                        case TokenIdentifierType.TokenId:
                            token = await _asyncTokenRepository.SingleAsync(new TokenWithTokenConditionSpecification(oktaTokenAssignmentRequest.TokenId.Value));
                            break;
                        case TokenIdentifierType.SerialNumber:
                            token = await _asyncTokenRepository.SingleAsync(new TokenWithTokenConditionSpecification(oktaTokenAssignmentRequest.OrgId, oktaTokenAssignmentRequest.SerialNumber, oktaTokenAssignmentRequest.TokenProductId.Value));
                            break;
                        case TokenIdentifierType.AssetNumber:
                            token = await _asyncTokenRepository.SingleAsync(new TokenByOrgIdAndAssetNumberWithProductSpecification(oktaTokenAssignmentRequest.OrgId, oktaTokenAssignmentRequest.AssetNumber));
                            // Only the asset-number lookup checks that the product is an OATH
                            // token. The id and serial-number lookups rely on the specification
                            // they use.
                            if (token.TokenProduct.TokenProductType != TokenProductType.OathOtpToken)
                            {
                                throw new ArgumentException("Token found is not an OATH token");
                            }
                            break;
                        default:
                            throw new ArgumentException("Unknown token identifier type");
                    }

                    // "ASN" is checked here against the token and again later against the Okta
                    // user, so the caller needs both.
                    if (!await PermissionsHelper.CanUserOperateResource(oktaTokenAssignmentRequest.PermissionsClaimValue, token, "ASN"))
                    {
                        throw new AuthorizationException("You are not authorized to allocate Tokens from this Token Store");
                    }

                    // A token with no TokenCondition is treated as assignable.
                    if (token.TokenCondition != null && !token.TokenCondition.CanBeAssigned)
                    {
                        throw new ApplicationException("This token cannot be assigned as its current condition is set to " + token.TokenCondition.Name);
                    }

                    OnTaskProgress(this, new ProgressEventArgs { Finished = false, Message = "Token found" });
                    tokenId = token.TokenId;

                }
                catch (InvalidOperationException)
                {
                    //couldnt find token with that id    
                    throw new ApplicationException("Token not found!");
                }

                OnTaskProgress(this, new ProgressEventArgs { Finished = false, Message = "Looking up Token Details required for Azure AD import" });
                // tokenId always holds a value here, because the inner block either sets it or
                // throws.
                var oathToken = await _oathTokenRepository.GetOathOtpTokenWithTokenProduct((int)tokenId);

                // OTP verification is optional and runs only when a non-blank code is supplied.
                // Item1 of the returned tuple is the verified flag.
                if (!string.IsNullOrWhiteSpace(oktaTokenAssignmentRequest.OtpToVerify))
                {
                    var oathTokenOtpVerificationResult = await _oathTokenOtpVerificationService.VerifyOtpAndResyncToken(oathToken, (OathOtpTokenProduct)oathToken.TokenProduct, oktaTokenAssignmentRequest.OtpToVerify);

                    if (!oathTokenOtpVerificationResult.Item1) //verified =false
                    {
                        throw new ApplicationException("OTP code incorrect!");
                    }
                }

                var organisation = await _asyncOrganisationRepository.GetByIdAsync(oktaTokenAssignmentRequest.OrgId);
                // The user is loaded only after every token check has passed, so a token problem
                // is reported even for an unknown user.
                var oktaUser = await _oktaService.GetOktaUser((OktaIdentitySource) identitySource, oktaTokenAssignmentRequest.OktaUserId);

                if (!await PermissionsHelper.CanUserOperateResource(oktaTokenAssignmentRequest.PermissionsClaimValue, oktaUser, "ASN"))
                {
                    throw new AuthorizationException("You are not authorized to assign Tokens to this user");
                }

                OnTaskProgress(this, new ProgressEventArgs { Finished = false, Message = "Starting Token assignment to Okta" });
                // On success the returned OktaTokenId becomes ExternalTokenId. The unassign method
                // and GetOktaUserTokens later use that value to match Okta factors to local
                // records.
                var tokenAssignmentResult = await _oktaService.AssignToken((OktaIdentitySource) identitySource, oktaTokenAssignmentRequest.OktaUserId, oathToken);

                if (tokenAssignmentResult.Error)
                {
                    throw new ApplicationException(tokenAssignmentResult.ErrorMessage);
                }

                // The record is created already activated and is marked as OATH, which keeps it
                // inside the pruning that GetOktaUserTokens applies to OATH records.
                var db_tokenAssignment = new TokenAssignment
                {
                    ExternalTokenId = tokenAssignmentResult.OktaTokenId,
                    IdentitySourceId = identitySource.IdentitySourceId,
                    IdentitySourceUserUuid = oktaTokenAssignmentRequest.OktaUserId,
                    TokenId = oathToken.TokenId,
                    Activated = true,
                    OrgId = identitySource.OrgId,
                    TokenProductType = TokenProductType.OathOtpToken,
                    AlternativeAssignmentProcess = false
                };

                // A failed insert is only logged, while Okta keeps the assignment.
                // GetOktaUserTokens would then find no record for that factor and would show its
                // serial number as "UNKNOWN".
                try
                {
                    await _asyncTokenAssignmentRepository.AddAsync(db_tokenAssignment);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "An error occured whilst adding Token Assignment record to the db");
                }

                string safeIdTokenInstallErrorMessage = "";

                if (oktaTokenAssignmentRequest.SafeIdTokenInstallType != SafeIdTokenInstallType.None)
                {
                    // The password stays null unless the policy sets QREncrypted, in which case it
                    // is generated from the policy's QRPassLength and QRPassComplexity. The same
                    // password is passed to both the QR email and the app push.
                    string password = null;

                    if (otpTokenPolicy.QREncrypted)
                    {
                        password = _safeIdService.GenerateRandomPassword(otpTokenPolicy.QRPassLength, otpTokenPolicy.QRPassComplexity);
                    }

                    // The QR branch assigns its message with "=" and the app branch appends with
                    // "+=". With QrCodeAndSafeIdApp both warnings can appear, with the QR warning
                    // first.
                    if (oktaTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCode || oktaTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCodeAndSafeIdApp)
                    {
                        // The QR email needs the "CQR" permission on the Okta user, and a refusal
                        // becomes a warning rather than an exception.
                        if (await PermissionsHelper.CanUserOperateResource(oktaTokenAssignmentRequest.PermissionsClaimValue, oktaUser, "CQR"))
                        {
                            try
                            {
                                await _safeIdService.SendQrCode(oathToken, (OathOtpTokenProduct)oathToken.TokenProduct, organisation, new EmailAddress { Address = oktaTokenAssignmentRequest.Email, Name = oktaTokenAssignmentRequest.EmailName }, otpTokenPolicy, oktaUser.Profile.Login, oktaUser.Id, password);
                            }

                            catch (Exception ex)
                            {
                                safeIdTokenInstallErrorMessage = "Error occured whilst trying to Send SafeID QR code email. " + ex.Message + "<br>";
                            }
                        }
                        else
                        {
                            safeIdTokenInstallErrorMessage = "Unable to send SafeID Token QR Code as you do not have permission to do so for users from this User Directory<br>";
                        }
                    }

                    if (oktaTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.SafeIdApp || oktaTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCodeAndSafeIdApp)
                    {
                        // The app push is gated by a separate "IAT" permission, so a caller can be
                        // allowed one delivery method and refused the other.
                        if (await PermissionsHelper.CanUserOperateResource(oktaTokenAssignmentRequest.PermissionsClaimValue, oktaUser, "IAT"))
                        {
                            try
                            {
                                // The push also passes the Okta profile's email address, in
                                // addition to the email and name given in the request.
                                await _safeIdService.PushTokenToSafeIdAppService(oathToken, (OathOtpTokenProduct)oathToken.TokenProduct, organisation, new EmailAddress { Address = oktaTokenAssignmentRequest.Email, Name = oktaTokenAssignmentRequest.EmailName }, otpTokenPolicy, oktaUser.Profile.Login, oktaUser.Id, oktaUser.Profile.Email, password);
                            }
                            catch (Exception ex)
                            {
                                safeIdTokenInstallErrorMessage += "Error occured whilst trying to Send SafeID Token to SafeID App Service. " + ex.Message + "<br>";
                            }
                        }
                        else
                        {
                            safeIdTokenInstallErrorMessage += "Unable to send SafeID Token to the SafeID App service as you do not have permission to do so for users from this User Directory<br>";
                        }
                    }
                }


                // The log entry quotes the serial number from the request, while the final message
                // below uses the serial number of the loaded token.
                await _activityLogService.Log(oktaTokenAssignmentRequest.OrgId, oktaTokenAssignmentRequest.NameOfUserMakingRequest, oktaUser.Profile.Login, oktaTokenAssignmentRequest.IdentitySourceId, oktaTokenAssignmentRequest.ServiceType, $"Token {oktaTokenAssignmentRequest.SerialNumber} assigned to user {oktaUser.Profile.Login}", ErrorType.Success, ActivityType.AssignToken);

                OnTaskProgress(this, new ProgressEventArgs { Finished = true, Message = $"Token {oathToken.SerialNumber} has been successfully assigned to user {oktaUser.Profile.Login}<br>" + safeIdTokenInstallErrorMessage });
            }
            catch (LicenseException ex)
            {
                // On a license failure no token or user has been loaded, so only values from the
                // request appear in the log entry.
                await _activityLogService.Log(oktaTokenAssignmentRequest.OrgId, oktaTokenAssignmentRequest.NameOfUserMakingRequest, oktaTokenAssignmentRequest.OktaUserId, oktaTokenAssignmentRequest.IdentitySourceId, oktaTokenAssignmentRequest.ServiceType, $"Token {oktaTokenAssignmentRequest.SerialNumber} was not assigned to user {oktaTokenAssignmentRequest.OktaUserId}. {ex.Message}", ErrorType.InsufficientLicensesError, ActivityType.AssignToken);
                OnTaskProgress(this, new ProgressEventArgs { Finished = true, Message = ex.Message, Error = true });
            }
            catch (Exception ex)
            {
                // Errors thrown after the Okta assignment has succeeded are also logged as a
                // failed assignment, even though Okta still holds the token.
                await _activityLogService.Log(oktaTokenAssignmentRequest.OrgId, oktaTokenAssignmentRequest.NameOfUserMakingRequest, oktaTokenAssignmentRequest.OktaUserId, oktaTokenAssignmentRequest.IdentitySourceId, oktaTokenAssignmentRequest.ServiceType, $"Token {oktaTokenAssignmentRequest.SerialNumber} was not assigned to user {oktaTokenAssignmentRequest.OktaUserId}. {ex.Message}", GetErrorTypeFromException(ex), ActivityType.AssignToken);
                OnTaskProgress(this, new ProgressEventArgs { Finished = true, Message = "Error: " + ex.Message, Error = true });
            }
        }

        /// <summary>
        /// Builds the recipient for an Okta user and throws when the profile email is null, empty
        /// or whitespace. FirstName "Ann" with LastName "Lee" gives "Ann Lee", and a blank LastName
        /// gives "Ann". A null FirstName gives the fixed placeholder text below.
        /// </summary>
        private EmailAddress GetEmailAddressFromOktaUser(OktaUser oktaUser)
        {
            var bob = new EmailAddress();

            if (string.IsNullOrWhiteSpace(oktaUser.Profile.Email))
            {
                throw new ArgumentException("No email address found for Okta User");
            }

            bob.Address = oktaUser.Profile.Email;

            if (oktaUser.Profile.FirstName != null)
            {
                bob.Name = oktaUser.Profile.FirstName + (string.IsNullOrWhiteSpace(oktaUser.Profile.LastName) ? "" : " " + oktaUser.Profile.LastName);
            }
            else
            {
                bob.Name = "UKNOWN NAME";
            }


            return bob;
        }

        /// <summary>
        /// Returns the user's Okta factors enriched with local serial numbers and ids. As a side
        /// effect it deletes local OATH records that Okta no longer reports, and it appends the
        /// RFID, device-fingerprint and grid-card assignments, which exist only locally.
        /// </summary>
        public async Task<List<OktaFactor>> GetOktaUserTokens(OktaIdentitySource oktaIdentitySource, string oktaUserId)
        {
            var userTokens = await _oktaService.GetOktaUserTokens(oktaIdentitySource, oktaUserId);
            var tokenAssignments = await _asyncTokenAssignmentRepository.ListAsync(new TokenAssignmentByIdentitySourceIdAndUserUuidWithTokenSpecification(oktaIdentitySource.IdentitySourceId, oktaUserId));

            foreach (var userToken in userTokens)
            {
                // A factor is matched by its Id against ExternalTokenId, and if several records
                // share that id the first one wins. Factors with no record keep a null TokenId and
                // TokenAssignmentId.
                var db_tokenAssignment = tokenAssignments.FirstOrDefault(x => x.ExternalTokenId == userToken.Id);

                if (db_tokenAssignment != null)
                {
                    userToken.SerialNumber = db_tokenAssignment.Token.SerialNumber;
                    userToken.TokenId = db_tokenAssignment.TokenId;
                    userToken.TokenAssignmentId = db_tokenAssignment.TokenAssignmentId;
                }
                else
                {
                    userToken.SerialNumber = "UNKNOWN";
                }
            }


            // Only OATH records are pruned, because the other token types never have an Okta
            // factor to match. The pruned records remain in the in-memory list, but the appends
            // below filter on the other types, so they are not returned.
            foreach (var tokenAssignment in tokenAssignments.Where(x => x.TokenProductType == TokenProductType.OathOtpToken))
            {
                if (userTokens.Any(x => x.Id == tokenAssignment.ExternalTokenId) == false)
                {
                    // Each delete is tried on its own, so one failure is logged and the remaining
                    // records are still processed.
                    try
                    {
                        await _asyncTokenAssignmentRepository.DeleteAsync(tokenAssignment);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "An error occured whilst deleting Token Assignmnet db record");
                    }
                }
            }

            // Local-only types are turned into OktaFactor entries labelled "RFID", "DFP" and "GC",
            // with no Okta Id. PinSet is true when the stored Pin is not blank.
            userTokens.AddRange(tokenAssignments.Where(x => x.TokenProductType == TokenProductType.RfidToken).Select(x => new OktaFactor
            {
                FactorType = "RFID",
                TokenAssignmentId = x.TokenAssignmentId,
                SerialNumber = x.Token.SerialNumber,
                Activated = x.Activated,
                PinSet = !string.IsNullOrWhiteSpace(x.Pin)
            }));

            userTokens.AddRange(tokenAssignments.Where(x => x.TokenProductType == TokenProductType.DeviceFingerprintToken).Select(x => new OktaFactor
            {
                FactorType = "DFP",
                TokenAssignmentId = x.TokenAssignmentId,
                SerialNumber = x.Token.SerialNumber,
                Activated = x.Activated,
                PinSet = !string.IsNullOrWhiteSpace(x.Pin)
            }));

            userTokens.AddRange(tokenAssignments.Where(x => x.TokenProductType == TokenProductType.GridCardToken).Select(x => new OktaFactor
            {
                FactorType = "GC",
                TokenAssignmentId = x.TokenAssignmentId,
                SerialNumber = x.Token.SerialNumber,
                Activated = x.Activated,
                PinSet = !string.IsNullOrWhiteSpace(x.Pin)
            }));

            // The list order is Okta factors first, then RFID, then device-fingerprint and finally
            // grid-card entries.
            return userTokens;
        }
    }
}
