/*
 * Assigns OATH tokens to Azure AD users and removes users' software OATH methods, as part of a
 * partial service class. None of the public methods returns a value; each reports its start, steps
 * and finish through OnTaskProgress. Each turns an exception from its main body into a finished
 * progress event with Error set, and does not rethrow. Both assignment methods follow the same
 * checks: load the directory, check licences, confirm it is Azure, fetch the user, check
 * permissions, match the serial to a product, load the token, check its condition, then write the
 * seed. After the database record is saved, the optional steps (default sign-in method, QR email,
 * app push) collect their failures into an HTML message that is appended to the success text
 * instead of ending the run.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Entities.AzureAuthenticationMethods;
using ApplicationCore.Entities.Email;
using ApplicationCore.Enums;
using ApplicationCore.EventArguments;
using ApplicationCore.Exceptions;
using ApplicationCore.Helpers;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;
using Microsoft.Extensions.Logging;

namespace ApplicationCore.Services
{
    public partial class UserTokenAssignmentService : IUserTokenAssignmentService
    {
        /// <summary>
        /// Assigns a token, found by serial number, to an Azure AD user found by UPN. It stores
        /// request.Seed as the token secret, may push the token into Azure AD, and records a
        /// TokenAssignment row. The precondition checks run in order and the first failing one
        /// throws, so nothing is written until all of them pass.
        /// </summary>
        public async Task CompleteAzureDiamondTokenAssignment(AzureAdDiamondTokenAssignmentRequest request)
        {
            // This first event is raised outside the try, so an exception thrown by a listener
            // here reaches the caller instead of becoming an error event.
            OnTaskProgress(this,
                new ProgressEventArgs { Finished = false, Message = "Started Assignment Process" });

            try
            {
                // A missing directory throws an ArgumentException, which the outer catch reports
                // as "Error: User Directory not found".
                var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(request.IdentitySourceId);
                if (identitySource == null) throw new ArgumentException("User Directory not found");

                // AdminConsole requests are checked against ArcherAsn_Per_User licences; every
                // other ServiceType is checked against ArcherAsn_Per_Token.
                var licenseType = request.ServiceType == ServiceType.AdminConsole
                        ? LicenseType.ArcherAsn_Per_User
                        : LicenseType.ArcherAsn_Per_Token;

                // The licence check uses the directory's OrgId and runs before the Azure type
                // check, so a non-Azure directory that is short of licences fails with
                // LicenseException rather than with the type error.
                var licenseCheckOk =
                    await _licenseService.DoesOrganisationHaveEnoughLicenses(identitySource.OrgId, licenseType, false, false);

                if (!licenseCheckOk)
                    throw new LicenseException();

                if (identitySource is not AzureAdIdentitySource)
                    throw new ArgumentException("User Directory type is not Azure");

                // This cast cannot fail, because the is-not check just above has already rejected
                // every other directory type.
                var azureIdentitySource = (AzureAdIdentitySource)identitySource;

                // adUser supplies three values: Id, which is stored as IdentitySourceUserUuid and
                // used by the v2 API; OrgId, which scopes the token lookup; and Upn, which appears
                // in the final message.
                var adUser = await _azureADService.GetUserFromAzureAD(azureIdentitySource, request.Upn);

                // The caller's claim must allow the "ASN" code on the user. A second "ASN" check
                // follows on the token, so both the user and the token must be within the caller's
                // scope.
                if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, adUser,
                        "ASN"))
                    throw new AuthorizationException(
                        "You are not authorized to assgin tokens to this user");

                var allProducts = await _asyncTokenProductRepository.ListAllAsync();
                // Every product is loaded, and the first one with a non-blank SerialNumberRegEx
                // that matches the serial is chosen; if several match, list order decides.
                // Regex.IsMatch is unanchored, so a pattern "AB\d{6}" also matches "XAB123456",
                // while "^AB\d{6}$" does not.
                var tokenProduct = allProducts.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.SerialNumberRegEx) && System.Text.RegularExpressions.Regex.IsMatch(request.SerialNumber, x.SerialNumberRegEx));

                if (tokenProduct == null)
                    throw new ArgumentException("Token product not found!");

                // The lookup is scoped to the user's organisation, the serial and the matched
                // product id, so a token with the same serial in another organisation or under
                // another product is not found.
                var tokenSpec = new TokenWithTokenConditionSpecification(adUser.OrgId, request.SerialNumber,
                    tokenProduct.TokenProductId);
                var token = await _asyncTokenRepository.FirstOrDefaultAsync(tokenSpec);

                if (token == null)
                    throw new ArgumentException("Token not found!");

                // The same "ASN" code is now checked against the token itself, which the error
                // text ties to its Token Store.
                if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, token,
                        "ASN"))
                    throw new AuthorizationException(
                        "You are not authorized to allocate Tokens from this Token Store");

                // The property pattern only matches when TokenCondition is non-null and
                // CanBeAssigned is false, so a token with no condition passes this check.
                if (token.TokenCondition is { CanBeAssigned: false })
                    throw new ArgumentException("This token cannot be assigned as its current condition is set to " +
                                                token.TokenCondition.Name);

                // Directories that allow one user per token reject a second assignment of the same
                // token. This count runs before the seed update and any Azure assignment.
                if (identitySource.OneUserPerIdentitySourceToken)
                {
                    //check not already assigned
                    var count = await _asyncTokenAssignmentRepository.CountAsync(
                        new TokenAssignmentByIdentitySourceIdAndTokenIdSpecification(
                            identitySource.IdentitySourceId, token.TokenId));

                    // Any existing row for this directory and token blocks the assignment,
                    // whichever user holds it. When the flag is off, one token can be assigned to
                    // several users of the directory.
                    if (count > 0)
                        throw new AuthorizationException("Token already assigned!");
                }

                // The secret is replaced with request.Seed and the counter or time skew is reset
                // to 0 before any Azure call. If a later step throws, the new seed stays stored
                // even though no assignment row is written.
                await _oathTokenRepository.UpdateOathToken(new OathOtpTokenUpdateRequest
                {
                    TimeSkewOrCounter = 0,
                    Secret = request.Seed,
                    TokenId = token.TokenId,
                    TokenStoreId = token.TokenStoreId
                });

                // oathToken is loaded on the premium path; the install block later loads it only
                // if it is still null, so no path fetches it twice.
                OathOtpToken oathToken = null;


                // Worked cases. Premium off, ActivateToken false: activated is true. Premium on,
                // ActivateToken false: activated is false. Premium on, ActivateToken true,
                // ActivationError true: activated becomes false.
                var activated = !azureIdentitySource.AadPremiumLicenseEnabled || request.ActivateToken;

                //An assignment can only be used if an Azure AD EntLic cannot be assigned
                var alternativeAssignmentProcessUsed = true;

                // Only directories with AadPremiumLicenseEnabled push the token to Azure AD. This
                // branch clears alternativeAssignmentProcessUsed, so the stored row records which
                // path was taken.
                if (azureIdentitySource.AadPremiumLicenseEnabled)
                {
                    alternativeAssignmentProcessUsed = false;
                    oathToken = await _oathTokenRepository.GetOathOtpTokenWithTokenProduct(token.TokenId);
                    AzureAdAssignTokenResult result;
                    // UseNewApi selects the service. The v1 call identifies the user by UPN and
                    // also passes the requesting user's id and the key vault id. The v2 call uses
                    // the Azure object id from adUser.
                    if (!azureIdentitySource.UseNewApi)
                    {
                        result = await _azureADTokenService.AssignToken(azureIdentitySource, request.Upn, oathToken,
                            request.ActivateToken, null, null, request.UserIdMakingRequest, request.AzureKeyVaultId);
                    }
                    else
                    {
                        result = await _azureAdV2TokenService.AssignToken(azureIdentitySource, adUser.Id, oathToken,
                            request.ActivateToken, null, null);
                    }

                    // A non-null Error aborts before the database record is written. An activation
                    // error does not abort: it only sets activated to false, and only when
                    // activation was requested.
                    if (result.Error != null) throw new ApplicationException(result.Error);
                    if (request.ActivateToken) activated = !result.ActivationError;
                }

                // A failure to save the row is logged and the run still reports success. The token
                // may then be present in Azure AD without a local record, and later
                // one-user-per-token counts will not include it.
                try
                {
                    // ExternalTokenId is copied from request.SoftwareTokenOathId exactly as given,
                    // and TokenProductType is set to OathOtpToken on this path.
                    await _asyncTokenAssignmentRepository.AddAsync(new TokenAssignment
                    {
                        TokenId = token.TokenId,
                        IdentitySourceId = identitySource.IdentitySourceId,
                        IdentitySourceUserUuid = adUser.Id,
                        Activated = activated,
                        OrgId = identitySource.OrgId,
                        ExternalTokenId = request.SoftwareTokenOathId,
                        TokenProductType = TokenProductType.OathOtpToken,
                        AlternativeAssignmentProcess = alternativeAssignmentProcessUsed
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "An error occured whilst saving Token Assignment db record");
                }


                // This message collects non-fatal follow-up failures as fragments ending in
                // "<br>". It is appended directly after the user's UPN in the success message.
                var safeIdTokenInstallErrorMessage = "";
                // Setting the default sign-in method requires the "SDSM" code. A missing
                // permission or a failed call assigns the message text rather than appending to
                // it; nothing has been written to the message before this point.
                if (request.SetCodeAsDefaultSignIn)
                {
                    var canSetDefaultMethod = await PermissionsHelper.CanUserOperateResource(
                        request.PermissionsClaimValue, adUser, "SDSM");
                    if (!canSetDefaultMethod)
                        safeIdTokenInstallErrorMessage =
                            "You are not authorized to set the Default Sign In Method for this user<br>";
                    else
                        try
                        {
                            // The directory is cast again from identitySource, and "oath" is
                            // passed as the method type along with the requester id and the key
                            // vault id.
                            await _azureUserAuthenticationMethodsService.SetUserDefaultSignInMethod(
                                (AzureAdIdentitySource)identitySource, request.Upn, "oath",
                                request.UserIdMakingRequest, request.AzureKeyVaultId);
                        }
                        catch
                        {
                            // The bare catch discards the exception, so the user only sees this
                            // fixed text, with no details.
                            safeIdTokenInstallErrorMessage =
                                "An error occured whilst updating the Default Sign In Method for this user<br>";
                        }
                }

                OtpTokenPolicy otpTokenPolicy = null;
                // QrCode runs only the first block below and SafeIdApp only the second;
                // QrCodeAndSafeIdApp runs both. None skips the whole section, including the policy
                // lookup.
                if (request.SafeIdTokenInstallType != SafeIdTokenInstallType.None)
                {
                    if (oathToken == null)
                        oathToken = await _oathTokenRepository.GetOathOtpTokenWithTokenProduct((token.TokenId));

                    // The organisation comes from the user's OrgId, and every step below reads
                    // fields of its OTP token policy, so that organisation needs a policy row.
                    var organisation = await _asyncOrganisationRepository.GetByIdAsync(adUser.OrgId);
                    var otpTokenPolicySpec = new OtpTokenPolicyByOrgIdSpecification(organisation.OrgId);
                    otpTokenPolicy = await _asyncOtpTokenPolicyRepository.FirstAsync(otpTokenPolicySpec);
                    // password stays null unless the policy sets QREncrypted. One generated
                    // password is shared by the QR email and the app push.
                    string password = null;
                    //Generate Password for the QR code if required
                    if (otpTokenPolicy.QREncrypted)
                        password = _safeIdService.GenerateRandomPassword(otpTokenPolicy.QRPassLength,
                            otpTokenPolicy.QRPassComplexity);

                    if (request.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCode ||
                        request.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCodeAndSafeIdApp)
                    {
                        // Each delivery channel is checked separately: "CQR" for the QR email and
                        // "IAT" for the app push. A denial or an exception appends a line and does
                        // not stop the other channel.
                        if (await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, adUser,
                                "CQR"))
                            try
                            {
                                // oathToken.TokenProduct is cast to OathOtpTokenProduct. The
                                // recipient address and name come from EmailForQr and
                                // EmailNameForQr, and the UPN is passed for two parameters.
                                await _safeIdService.SendQrCode(oathToken, (OathOtpTokenProduct)oathToken.TokenProduct,
                                    organisation, new EmailAddress
                                    {
                                        Address = request.EmailForQr,
                                        Name = request.EmailNameForQr
                                    }, otpTokenPolicy, request.Upn, request.Upn, password);
                            }
                            catch (Exception ex)
                            {
                                // The exception text is passed to the caller here, unlike the bare
                                // catch used for the sign-in method.
                                safeIdTokenInstallErrorMessage += "Error occured whilst trying to Send SafeID QR code email. " +
                                                                  ex.Message + "<br>";
                            }
                        else
                            safeIdTokenInstallErrorMessage +=
                                "Unable to send SafeID Token QR Code as you do not have permission to do so for users from this User Directory<br>";
                    }

                    // This also runs after a failed or denied QR email, because the error message
                    // only accumulates and nothing here throws.
                    if (request.SafeIdTokenInstallType == SafeIdTokenInstallType.SafeIdApp ||
                        request.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCodeAndSafeIdApp)
                    {
                        if (await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, adUser,
                                "IAT"))
                            try
                            {
                                // The push uses the same recipient fields as the QR email and
                                // passes the UPN for three parameters.
                                await _safeIdService.PushTokenToSafeIdAppService(oathToken,
                                    (OathOtpTokenProduct)oathToken.TokenProduct,
                                    organisation,
                                    new EmailAddress
                                    {
                                        Address = request.EmailForQr,
                                        Name = request.EmailNameForQr
                                    }, otpTokenPolicy, request.Upn, request.Upn,
                                    request.Upn, password);
                            }
                            catch (Exception ex)
                            {
                                safeIdTokenInstallErrorMessage += "Error occured whilst trying to push SafeID token. " +
                                                                  ex.Message + "<br>";
                            }
                        else
                            safeIdTokenInstallErrorMessage +=
                                "Unable to send SafeID Token to the SafeID App service as you do not have permission to do so for users from this User Directory<br>";
                    }
                }

                //All Done
                OnTaskProgress(this, new ProgressEventArgs
                {
                    Finished = true,
                    Message = "Token " + token.SerialNumber + " has been successfully assigned to user " +
                              adUser.Upn + safeIdTokenInstallErrorMessage
                });
            }
            catch (Exception ex)
            {
                // Every exception in the try, including precondition failures, ends here as a
                // finished error event. No activity log entry is written on this path.
                OnTaskProgress(this,
                    new ProgressEventArgs { Finished = true, Message = "Error: " + ex.Message, Error = true });
            }
        }

        /// <summary>
        /// Runs the same checks and seed write as the method above but makes no push to Azure.
        /// Instead, it finds the software OATH method that appeared on the user since
        /// request.ExistingSoftwareTokenOathIds was captured and records that method's id, with
        /// Activated true and AlternativeAssignmentProcess true.
        /// </summary>
        public async Task CompleteAzureDiamondTokenAssignmentQrVersion(AzureAdDiamondTokenAssignmentQrVersionRequest request)
        {
            OnTaskProgress(this,
                new ProgressEventArgs { Finished = false, Message = "Saving Token Assignment. Please wait" });
            try
            {
                // A missing directory ends the run through the outer catch with "Error: User
                // Directory not found".
                var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(request.IdentitySourceId);
                if (identitySource == null)
                    throw new ArgumentException("User Directory not found");

                // The licence type is chosen by ServiceType exactly as in the first method.
                var licenseType =
                    request.ServiceType == ServiceType.AdminConsole ? LicenseType.ArcherAsn_Per_User : LicenseType.ArcherAsn_Per_Token;

                var licenseCheckOk =
                    await _licenseService.DoesOrganisationHaveEnoughLicenses(identitySource.OrgId, licenseType, false, false);

                if (!licenseCheckOk)
                    throw new LicenseException();

                if (identitySource is not AzureAdIdentitySource)
                    throw new ArgumentException("User Directory type is not Azure");

                // The is-not check just above guarantees that this cast succeeds.
                var azureIdentitySource = (AzureAdIdentitySource)identitySource;

                var adUser = await _azureADService.GetUserFromAzureAD(azureIdentitySource, request.Upn);

                if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, adUser,
                        "ASN"))
                    throw new AuthorizationException(
                        "You are not authorized to assgin tokens to this user");

                var allProducts = await _asyncTokenProductRepository.ListAllAsync();
                // As in the first method, the first product whose non-blank pattern matches
                // anywhere in the serial is chosen.
                var tokenProduct = allProducts.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.SerialNumberRegEx) && System.Text.RegularExpressions.Regex.IsMatch(request.SerialNumber, x.SerialNumberRegEx));

                if (tokenProduct == null)
                    throw new ArgumentException("Token product not found!");

                var tokenSpec = new TokenWithTokenConditionSpecification(adUser.OrgId, request.SerialNumber,
                    tokenProduct.TokenProductId);
                var token = await _asyncTokenRepository.FirstOrDefaultAsync(tokenSpec);

                if (token == null)
                    throw new ArgumentException("Token not found!");

                // The "ASN" code is checked against the token as well as the user, matching the
                // first method.
                if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, token,
                        "ASN"))
                    throw new AuthorizationException(
                        "You are not authorized to allocate Tokens from this Token Store");

                if (token.TokenCondition is { CanBeAssigned: false })
                    throw new ArgumentException("This token cannot be assigned as its current condition is set to " +
                                                token.TokenCondition.Name);

                // Here the seed is written before the one-user-per-token count, so a run rejected
                // by that count still leaves the new seed stored.
                await _oathTokenRepository.UpdateOathToken(new OathOtpTokenUpdateRequest
                {
                    TimeSkewOrCounter = 0,
                    Secret = request.Seed,
                    TokenId = token.TokenId,
                    TokenStoreId = token.TokenStoreId
                });

                //An assignment can only be used if an Azure AD EntLic cannot be assigned
                var alternativeAssignmentProcessUsed = true;


                // The alternativeAssignmentProcessUsed flag above is never changed in this method,
                // so every row it writes is marked as alternative.
                if (identitySource.OneUserPerIdentitySourceToken)
                {
                    //check not already assigned
                    var count = await _asyncTokenAssignmentRepository.CountAsync(
                        new TokenAssignmentByIdentitySourceIdAndTokenIdSpecification(
                            identitySource.IdentitySourceId, token.TokenId));

                    // Any existing row for this directory and token blocks the assignment, whoever
                    // holds it.
                    if (count > 0)
                        throw new AuthorizationException("Token already assigned!");
                }

                //All authentication methods
                var json = await _azureUserAuthenticationMethodsService.GetAzureSoftwareOathAuthenticationMethods(
                    azureIdentitySource, request.Upn);

                //Find the id of the new software token
                var newSoftwareTokenOathId = json.FirstOrDefault(x => !request.ExistingSoftwareTokenOathIds.Contains(x.Id))?.Id;

                // Example: if the existing ids are {a, b} and Azure returns a, b and c, then c is
                // recorded. If nothing new is returned, this throws and no row is written. When
                // two new methods exist, the first in Azure's order wins.
                if (newSoftwareTokenOathId == null) throw new ArgumentException("A new token assignment was not found");


                try
                {
                    // Activated is always true here. The row stores the discovered Azure method
                    // id, which the delete path later uses to find this assignment.
                    await _asyncTokenAssignmentRepository.AddAsync(new TokenAssignment
                    {
                        TokenId = token.TokenId,
                        IdentitySourceId = identitySource.IdentitySourceId,
                        IdentitySourceUserUuid = adUser.Id,
                        Activated = true,
                        OrgId = identitySource.OrgId,
                        ExternalTokenId = newSoftwareTokenOathId,
                        TokenProductType = TokenProductType.OathOtpToken,
                        AlternativeAssignmentProcess = alternativeAssignmentProcessUsed
                    });
                }
                catch (Exception ex)
                {
                    {
                        // A save failure is only logged, so the run still ends with a success
                        // message.
                        _logger.LogError(ex, "An error occured whilst saving Token Assignment db record");
                    }
                }

                var safeIdTokenInstallErrorMessage = "";
                // Same "SDSM" rule as in the first method; denial or failure replaces the message
                // rather than appending to it.
                if (request.SetCodeAsDefaultSignIn)
                {
                    var canSetDefaultMethod = await PermissionsHelper.CanUserOperateResource(
                        request.PermissionsClaimValue, adUser, "SDSM");
                    if (!canSetDefaultMethod)
                        safeIdTokenInstallErrorMessage =
                            "You are not authorized to set the Default Sign In Method for this user<br>";
                    else
                        try
                        {
                            await _azureUserAuthenticationMethodsService.SetUserDefaultSignInMethod(
                                (AzureAdIdentitySource)identitySource, request.Upn, "oath",
                                request.UserIdMakingRequest, request.AzureKeyVaultId);
                        }
                        catch
                        {
                            safeIdTokenInstallErrorMessage =
                                "An error occured whilst updating the Default Sign In Method for this user<br>";
                        }
                }

                OtpTokenPolicy otpTokenPolicy = null;
                // The install steps mirror the first method: QrCodeAndSafeIdApp runs both blocks
                // below.
                if (request.SafeIdTokenInstallType != SafeIdTokenInstallType.None)
                {
                    // This method has not loaded the OATH token before this point, so it is always
                    // fetched here.
                    var oathToken = await _oathTokenRepository.GetOathOtpTokenWithTokenProduct(token.TokenId);

                    var organisation = await _asyncOrganisationRepository.GetByIdAsync(adUser.OrgId);
                    var otpTokenPolicySpec = new OtpTokenPolicyByOrgIdSpecification(organisation.OrgId);
                    // The policy drives whether a QR password is generated and is passed to both
                    // delivery calls.
                    otpTokenPolicy = await _asyncOtpTokenPolicyRepository.FirstAsync(otpTokenPolicySpec);
                    string password = null;
                    //Generate Password for the QR code if required
                    if (otpTokenPolicy.QREncrypted)
                        password = _safeIdService.GenerateRandomPassword(otpTokenPolicy.QRPassLength,
                            otpTokenPolicy.QRPassComplexity);

                    if (request.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCode ||
                        request.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCodeAndSafeIdApp)
                    {
                        // The "CQR" code gates the QR email; a denial appends text rather than
                        // failing the run.
                        if (await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, adUser,
                                "CQR"))
                            try
                            {
                                await _safeIdService.SendQrCode(oathToken, (OathOtpTokenProduct)oathToken.TokenProduct,
                                    organisation, new EmailAddress
                                    {
                                        Address = request.EmailForQr,
                                        Name = request.EmailNameForQr
                                    }, otpTokenPolicy, request.Upn, request.Upn, password);
                            }
                            catch (Exception ex)
                            {
                                // Each failure appends its own fragment, so both channels can
                                // report errors in one message.
                                safeIdTokenInstallErrorMessage += "Error occured whilst trying to Send SafeID QR code email. " +
                                                                  ex.Message + "<br>";
                            }
                        else
                            safeIdTokenInstallErrorMessage +=
                                "Unable to send SafeID Token QR Code as you do not have permission to do so for users from this User Directory<br>";
                    }

                    if (request.SafeIdTokenInstallType == SafeIdTokenInstallType.SafeIdApp ||
                        request.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCodeAndSafeIdApp)
                    {
                        // The "IAT" code gates the push to the app service independently of the QR
                        // email.
                        if (await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, adUser,
                                "IAT"))
                            try
                            {
                                await _safeIdService.PushTokenToSafeIdAppService(oathToken,
                                    (OathOtpTokenProduct)oathToken.TokenProduct, organisation,
                                    new EmailAddress
                                    {
                                        Address = request.EmailForQr,
                                        Name = request.EmailNameForQr
                                    }, otpTokenPolicy, request.Upn, request.Upn,
                                    request.Upn, password);
                            }
                            catch (Exception ex)
                            {
                                // A push failure only appends the exception text; the assignment
                                // row is already saved.
                                safeIdTokenInstallErrorMessage += "Error occured whilst trying to push SafeID token. " +
                                                                  ex.Message + "<br>";
                            }
                        else
                            safeIdTokenInstallErrorMessage +=
                                "Unable to send SafeID Token to the SafeID App service as you do not have permission to do so for users from this User Directory<br>";
                    }
                }

                //All Done
                OnTaskProgress(this,
                    new ProgressEventArgs
                    {
                        Finished = true,
                        Message =
                            $"Token {token.SerialNumber} has been successfully assigned to user {adUser.Upn}<br>{safeIdTokenInstallErrorMessage}"
                    });
            }
            catch (Exception ex)
            {
                // Any exception in the try, including "A new token assignment was not found", ends
                // here as a finished error event.
                OnTaskProgress(this,
                    new ProgressEventArgs { Finished = true, Message = "Error: " + ex.Message, Error = true });
            }
        }

        /// <summary>
        /// Removes a software OATH method from an Azure AD user and deletes the matching local
        /// TokenAssignment if there is one. It can also remove the token from the app service, and
        /// it writes the outcome to the activity log on both success and failure.
        /// </summary>
        public async Task DeleteAzureSoftwareOathToken(AzureDeleteSoftwareOathTokenRequest request)
        {
            OnTaskProgress(this,
                new ProgressEventArgs { Finished = false, Message = "Started Unassignment Process" });

            try
            {
                //Get authentication method information so it can be used to call azure to delete it
                var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(request.IdentitySourceId);

                // The user is looked up by Azure object id, not UPN. A null result throws
                // ArgumentException, which is logged as BadArgument.
                var adUser = await _azureADService.GetUserFromAzureById(
                    (AzureAdIdentitySource)identitySource, request.AzureUserId);

                if (adUser == null) throw new ArgumentException("AD User not found");

                Token token = null;
                int? tokenId = null;

                // If the caller did not supply an assignment, it is looked up by directory, Azure
                // user id and the method id stored as ExternalTokenId. It can stay null for
                // methods that have no local row.
                if (request.TokenAssignment == null)
                    request.TokenAssignment = await _asyncTokenAssignmentRepository.FirstOrDefaultAsync(
                        new TokenAssignmentByIdentitySourceIdAndUserUuidAndExternalTokenIdSpecification(
                            identitySource.IdentitySourceId,
                            request.AzureUserId, request.SoftwareOathTokenAuthenticationMethodId));


                //Check permission to deassign token
                if (request.TokenAssignment != null)
                {
                    // A tracked assignment requires the "USN" code.
                    if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue,
                            adUser, "USN"))
                        throw new AuthorizationException(
                            "You are not authorized to unassign Tokens from this user");
                }
                else
                {
                    // A method with no local row requires the "DSO" code instead.
                    if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, adUser,
                                                                        "DSO"))
                        throw new AuthorizationException(
                            "You are not authorized to delete this user's Software OATH Tokens");
                }

                // Progress is reported only after the permission checks pass, so a denied caller
                // sees just the start event and then the error.
                OnTaskProgress(this,
                    new ProgressEventArgs { Finished = false, Message = "Token Unassigment in Azure Started" });

                try
                {
                    // This Azure call performs no permission check of its own; the codes checked
                    // above are the gate before it.
                    await _azureUserAuthenticationMethodsService.DeleteSoftwareOathAuthenticationMethodNoPermissionCheck(
                        (AzureAdIdentitySource)identitySource, request.AzureUserId,
                        request.SoftwareOathTokenAuthenticationMethodId);
                }
                catch (AzureException ex)
                {
                    // A "resourcenotfound" code, compared case-insensitively by lowercasing, is
                    // treated as already deleted, so removal of the local row continues. Any other
                    // AzureException goes to the outer catch.
                    if (ex.Code.ToLower() != "resourcenotfound")
                        throw ex;
                }


                if (request.TokenAssignment != null)
                {
                    // tokenId is set only when a local row exists; it gates both the app removal
                    // and the serial lookup for the log text.
                    tokenId = request.TokenAssignment.TokenId;
                    //remove from the db
                    try
                    {
                        // A delete failure is logged and the run carries on to the app removal and
                        // the activity log.
                        await _asyncTokenAssignmentRepository.DeleteAsync(request.TokenAssignment);
                    }
                    catch (Exception dbEx)
                    {
                        // The local row may remain after this failure while the Azure method is
                        // already gone.
                        _logger.LogError(dbEx, "Error occured whilst deleting assignment DB record");
                    }
                }


                //remove from the SafeID App Service
                var safeIdAppWarning = "";
                // App removal needs both RemoveTokenFromSafeIdApp and a known tokenId. A missing
                // "RAT" permission throws inside this inner try, so it becomes a warning rather
                // than a failure.
                if (request.RemoveTokenFromSafeIdApp && tokenId != null)
                    try
                    {
                        if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue,
                                adUser, "RAT"))
                            throw new AuthorizationException(
                                "You are not authorized to remove Tokens from this users SafeID App");
                        // The organisation is taken from the directory's OrgId.
                        var organisation = await _asyncOrganisationRepository.GetByIdAsync(identitySource.OrgId);
                        await _safeIdService.RemoveTokenFromAllAppsInSafeIdAppService(organisation, adUser.Upn,
                            (int)tokenId);
                    }
                    catch (Exception ex)
                    {
                        // The warning text begins with " . " and is appended directly to the
                        // completion message.
                        safeIdAppWarning = " . Removing token from the SafeID App Failed. " + ex.Message;
                    }

                // The finished event is raised before the serial lookup and the log write. If
                // either of those throws, the outer catch raises a second finished event, with
                // Error set.
                OnTaskProgress(this,
                    new ProgressEventArgs
                        { Finished = true, Message = "Token Unassignment Complete" + safeIdAppWarning });

                // The log text falls back to the Azure method id, and is replaced by the token's
                // serial when the token row is found.
                var TokenDescriptionForLog = "Token " + request.SoftwareOathTokenAuthenticationMethodId;
                if (tokenId != null)
                {
                    token = await _asyncTokenRepository.GetByIdAsync((int)tokenId);
                    if (token != null) TokenDescriptionForLog = "Token " + token.SerialNumber;
                }

                //Log to DB
                await _activityLogService.Log(identitySource.OrgId, request.NameOfUserMakingRequest, adUser.Upn,
                    request.IdentitySourceId, request.ServiceType,
                    TokenDescriptionForLog + " was uassigned from user " + adUser.Upn, ErrorType.Success,
                    ActivityType.UnassignToken);
            }
            catch (Exception ex)
            {
                // The failure log uses request.OrgId and request.AzureUserId, which are available
                // even when the directory or user was never loaded. If this call throws, the error
                // event below is not raised.
                await _activityLogService.Log(request.OrgId, request.NameOfUserMakingRequest, request.AzureUserId,
                    request.IdentitySourceId, request.ServiceType,
                    $"Token {request.SoftwareOathTokenAuthenticationMethodId} was not uassigned from user {request.AzureUserId}. {ex.Message}",
                    GetErrorTypeFromException(ex), ActivityType.UnassignToken);
                OnTaskProgress(this,
                    new ProgressEventArgs { Finished = true, Message = "Error: " + ex.Message, Error = true });
            }
        }

        /// <summary>
        /// Maps an exception to an ErrorType for the activity log, using the first arm that
        /// matches. ArgumentException and its subclasses map to BadArgument, AuthorizationException
        /// maps to UnauthorizedOperation, and every other type maps to UnknownErrorType.
        /// </summary>
        private static ErrorType GetErrorTypeFromException(Exception ex)
        {
            return ex switch
            {
                ArgumentException => ErrorType.BadArgument,
                AuthorizationException => ErrorType.UnauthorizedOperation,
                _ => ErrorType.UnknownErrorType
            };
        }
    }
}
