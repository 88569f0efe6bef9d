/*
 * Assigns an OATH OTP token to an Azure AD user, or removes such an assignment, and reports each
 * stage through OnTaskProgress events rather than through return values or thrown exceptions. Both
 * operations first check the organisation's license and resolve the identity source, the Azure
 * user and, where possible, the token. They then check the caller's permission claim against the
 * user and the token before calling either the legacy or the V2 Azure token service, chosen by the
 * identity source's UseNewApi flag. After the Azure call they update the local TokenAssignment
 * table and run optional follow-up steps, whose failures become warnings appended to the final
 * message. Success and each caught failure are written to the activity log.
 */
using ApplicationCore.Authorization;
using ApplicationCore.EventArguments;
using ApplicationCore.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using Ardalis.Specification;
using ApplicationCore.Enums;
using ApplicationCore.Exceptions;
using ApplicationCore.Specifications;
using ApplicationCore.Entities;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace ApplicationCore.Services
{
    public partial class UserTokenAssignmentService : IUserTokenAssignmentService
    {
        /// <summary>
        /// Runs the whole assignment inside one try block, so any failure ends in an activity log
        /// entry and a Finished progress event with Error set. The exception is not rethrown, so
        /// callers learn the outcome only through progress events. The request object is also
        /// changed: TimeSkew is replaced when an OTP is verified.
        /// </summary>
        public async Task AssignTokenToAzureAdUser(AzureAdTokenAssignmentRequest azureTokenAssignmentRequest)
        {
            OnTaskProgress(this, new ProgressEventArgs() { Finished = false, Message = "Started Assignment Process" });

            try
            {
                // The license type depends on the service type: AdminConsole requests need the U2F
                // Azure AD sync license, and all others need the OATH one. A shortage throws
                // LicenseException, which the dedicated catch at the end logs as an
                // insufficient-licenses error.
                var licensesAvailable = await _licenseService.DoesOrganisationHaveEnoughLicenses(
                azureTokenAssignmentRequest.OrgId,
                azureTokenAssignmentRequest.ServiceType == ServiceType.AdminConsole ? LicenseType.MyTokenPortalU2FAzureAdSync : LicenseType.MyTokenPortalOathAzureAdSync);
                if (!licensesAvailable)
                {
                    throw new LicenseException();
                }

                var organisation = await _asyncOrganisationRepository.GetByIdAsync(azureTokenAssignmentRequest.OrgId);

                OtpTokenPolicy otpTokenPolicy = null;

                // The OTP token policy is loaded only when a SafeID install is requested. The
                // SafeID block near the end runs under the same condition, which is why it can
                // read otpTokenPolicy without a null check.
                if (azureTokenAssignmentRequest.SafeIdTokenInstallType != SafeIdTokenInstallType.None)
                {
                    var otpTokenPolicySpec = new OtpTokenPolicyByOrgIdSpecification(organisation.OrgId);
                    otpTokenPolicy = await _asyncOtpTokenPolicyRepository.FirstAsync(otpTokenPolicySpec);

                    // An email address and name are required whenever a QR code will be emailed,
                    // and also for an app-only install when the policy encrypts QR codes. Because
                    // this check runs before any Azure call, an absent address fails the whole
                    // request rather than only the follow-up step.
                    if (azureTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCodeAndSafeIdApp
                        || azureTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCode
                        || (azureTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.SafeIdApp && otpTokenPolicy.QREncrypted))
                    {
                        if (string.IsNullOrWhiteSpace(azureTokenAssignmentRequest.EmailForQr) || string.IsNullOrWhiteSpace(azureTokenAssignmentRequest.EmailNameForQr))
                        {
                            throw new ArgumentException("Email and/or name was not provided for SafeID Token Email!");
                        }
                    }
                }

                var identitySourceDb = await _asyncIdentitySourceRepository.GetByIdAsync(azureTokenAssignmentRequest.IdentitySourceId);

                // The explicit cast throws InvalidCastException if the stored source is not an
                // Azure AD one; the outer catch logs that like any other failure.
                var identitySource = (AzureAdIdentitySource)identitySourceDb;

                // tokenId stays null only if the lookup block below throws, so every later use of
                // tokenId.Value has a value.
                int? tokenId = null;

                // This inner try maps InvalidOperationException to a 'Token not found!' message.
                // The authorization and application exceptions raised inside it are of other types
                // and pass unchanged to the outer handlers.
                try
                {
                    OnTaskProgress(this, new ProgressEventArgs() { Finished = false, Message = "Looking for Token" });
                    Token token;

                    // The token is found in one of three ways: by its id, by organisation plus
                    // serial number plus product id, or by organisation plus asset number. Only
                    // the asset-number path checks here that the token is an OATH OTP token.
                    switch (azureTokenAssignmentRequest.TokenIdentifierType)
                    {
                        case TokenIdentifierType.TokenId:
                            // If TokenId is null, .Value throws InvalidOperationException, which
                            // the catch below reports as 'Token not found!'. The same holds for
                            // TokenProductId in the serial-number case.
                            token = await _asyncTokenRepository.SingleAsync(new TokenWithTokenConditionSpecification(azureTokenAssignmentRequest.TokenId.Value));
                            break;
                        case TokenIdentifierType.SerialNumber:
                            token = await _asyncTokenRepository.SingleAsync(new TokenWithTokenConditionSpecification(azureTokenAssignmentRequest.OrgId, azureTokenAssignmentRequest.SerialNumber, azureTokenAssignmentRequest.TokenProductId.Value));
                            break;
                        case TokenIdentifierType.AssetNumber:
                            token = await _asyncTokenRepository.SingleAsync(new TokenByOrgIdAndAssetNumberWithProductSpecification(azureTokenAssignmentRequest.OrgId, azureTokenAssignmentRequest.AssetNumber));

                            if (token.TokenProduct.TokenProductType != TokenProductType.OathOtpToken)
                            {
                                throw new ArgumentException("Token found is not an OATH token");
                            }
                            break;
                        default:
                            throw new ArgumentException("Unknown token identifier type");
                    }


                    // Permission is checked here against the token, and later against the Azure
                    // user with the same permission code; both checks must pass.
                    var canOperateResource = await PermissionsHelper.CanUserOperateResource(azureTokenAssignmentRequest.PermissionsClaimValue, token, "ASN");

                    if (!canOperateResource)
                    {
                        throw new AuthorizationException("You are not authorized to allocate Tokens from this Token Store");
                    }

                    OnTaskProgress(this, new ProgressEventArgs() { Finished = false, Message = "Token found" });

                    // A token with no condition counts as assignable. Only a condition whose
                    // CanBeAssigned is false blocks the assignment, and that condition's name goes
                    // into the error.
                    if (token.TokenCondition != null && token.TokenCondition.CanBeAssigned == false)
                    {
                        throw new ApplicationException("This token cannot be assigned as its current condition is set to " + token.TokenCondition.Name);
                    }

                    tokenId = token.TokenId;

                    //check if token already assigned in sts db
                    if (identitySource.OneUserPerIdentitySourceToken == true)
                    {
                        // When the identity source allows each token only one user, a count of 1
                        // or more existing rows for this source and token rejects the request
                        // before anything is sent to Azure.
                        var tokenAlreadyAssignedForSts = await _asyncTokenAssignmentRepository
                                .CountAsync(new TokenAssignmentByIdentitySourceIdAndTokenIdSpecification(identitySource.IdentitySourceId, tokenId.Value));

                        if (tokenAlreadyAssignedForSts > 0)
                        {
                            throw new AuthorizationException("Token already assigned!");
                        }
                    }
                }
                catch (InvalidOperationException)
                {
                    throw new ApplicationException("Token not found!");
                }

                //get token details
                OnTaskProgress(this, new ProgressEventArgs() { Finished = false, Message = "Looking up Token Details required for Azure AD import" });


                // The OATH record is reloaded by id together with its product. The casts of
                // TokenProduct to OathOtpTokenProduct below depend on that product being an OATH
                // product.
                var oathToken = await _oathTokenRepository.GetOathOtpTokenWithTokenProduct(tokenId.Value);

                // An OTP is verified only when one is supplied. In the result pair, Item1 says
                // whether the code matched and Item2 is the measured time skew. The skew replaces
                // the request's TimeSkew and is passed to Azure by AssignToken below.
                if (!string.IsNullOrWhiteSpace(azureTokenAssignmentRequest.OtpToVerify))
                {
                    var otpVerificationResult = await _oathTokenOtpVerificationService
                                                    .VerifyOtpAndResyncToken(oathToken, (OathOtpTokenProduct)oathToken.TokenProduct, azureTokenAssignmentRequest.OtpToVerify);
                    azureTokenAssignmentRequest.TimeSkew = otpVerificationResult.Item2;

                    if (otpVerificationResult.Item1 == false)
                    {
                        throw new ApplicationException("OTP code incorrect!");
                    }
                }

                OnTaskProgress(this, new ProgressEventArgs() { Finished = false, Message = "Starting Token assignment to Azure" });

                // The user is fetched by UPN. The V2 path later needs the returned object's Id
                // rather than the UPN, and the database record stores that Id as the user UUID.
                var adUser = await _azureADService.GetUserFromAzureAD(identitySource, azureTokenAssignmentRequest.Upn);

                if (adUser == null)
                {
                    throw new ArgumentException("User not found in Azure");
                }


                var canOperateUser = await PermissionsHelper.CanUserOperateResource(azureTokenAssignmentRequest.PermissionsClaimValue, adUser, "ASN");

                if (!canOperateUser)
                {
                    throw new AuthorizationException("You are not authorized to assign Tokens to this user");
                }

                // The batch is matched by product id and by the serial number parsed as a long. A
                // serial containing non-digits throws FormatException and fails the request; when
                // no batch is found, null is passed on as is.
                var tokenBatch = await _asyncTokenBatchRepository.FirstOrDefaultAsync( new TokenBatchByTokenProductIdSAndSerialNumberSpecification(oathToken.TokenProductId, long.Parse(oathToken.SerialNumber)));

                AzureAdAssignTokenResult azureAdAssignTokenResult;
                // The legacy service takes the UPN plus the requesting user's id and the key vault
                // id; the V2 service takes the Azure user id instead.
                if (identitySource.UseNewApi == false)
                {
                    // Forwards the inner service's progress events to this service's subscribers.
                    // The handler is removed once the call completes.
                    EventHandler<ProgressEventArgs> targetEventHandler = (o, e) => { this.OnTaskProgress(this, e); };
                    // The finally below removes the handler even if AssignToken throws. This stops
                    // handlers piling up on the service field across calls, which would forward
                    // later progress more than once.
                    _azureADTokenService.OnTaskProgress += targetEventHandler;

                    try
                    {
                        azureAdAssignTokenResult = await _azureADTokenService.AssignToken(identitySource, azureTokenAssignmentRequest.Upn, oathToken, azureTokenAssignmentRequest.ActivateToken, tokenBatch, azureTokenAssignmentRequest.TimeSkew, azureTokenAssignmentRequest.UserIdMakingRequest, azureTokenAssignmentRequest.AzureKeyVaultId);
                    }
                    finally
                    {
                        _azureADTokenService.OnTaskProgress -= targetEventHandler;
                    }
                }
                else
                {
                    // Same forwarding pattern as the legacy branch, applied to the V2 service's
                    // progress events.
                    EventHandler<ProgressEventArgs> targetEventHandler = (o, e) => { this.OnTaskProgress(this, e); };
                    _azureAdV2TokenService.OnTaskProgress += targetEventHandler;

                    try
                    {
                        azureAdAssignTokenResult = await _azureAdV2TokenService.AssignToken(identitySource, adUser.Id, oathToken, azureTokenAssignmentRequest.ActivateToken, tokenBatch, azureTokenAssignmentRequest.TimeSkew);
                    }
                    finally
                    {
                        _azureAdV2TokenService.OnTaskProgress -= targetEventHandler;
                    }
                }

                // An Error string from Azure becomes an ApplicationException, so the outer catch
                // logs and reports it and no database record is written.
                if (azureAdAssignTokenResult.Error != null)
                {
                    throw new ApplicationException(azureAdAssignTokenResult.Error);
                }
                else
                {
                    //update db to say token assigned to user 

                    try
                    {

                        // A failure in the database update below is only logged: Azure already
                        // holds the token, so the method still reports success.
                        var existingTokenAssignment = await _asyncTokenAssignmentRepository.FirstOrDefaultAsync(
                                           new TokenAssignmentByIdentitySourceIdAndUserUuidAndTokenIdSpecification(tokenId.Value, identitySource.IdentitySourceId, adUser.Id));

                        // A new row sets Activated to true only when activation was requested and
                        // Azure reported no activation error; for example, ActivateToken true with
                        // ActivationError true stores false. UPN and display name are stored only
                        // if the identity source's flags allow it, otherwise null.
                        if (existingTokenAssignment == null)
                        {
                            await _asyncTokenAssignmentRepository.AddAsync(new TokenAssignment()
                            {
                                TokenId = tokenId.Value,
                                IdentitySourceId = identitySource.IdentitySourceId,
                                IdentitySourceUserUuid = adUser.Id,
                                Activated = (azureTokenAssignmentRequest.ActivateToken == true && azureAdAssignTokenResult.ActivationError == false),
                                OrgId = azureTokenAssignmentRequest.OrgId,

                                TokenProductType = TokenProductType.OathOtpToken,
                                AlternativeAssignmentProcess = false,

                                Upn = identitySource.StoreTokenAssignmentUpn ? adUser.Upn : null,
                                UserDisplayName = identitySource.StoreTokenAssignmentUserDisplayName ? adUser.DisplayName : null
                            });
                        }
                        else if (azureTokenAssignmentRequest.ActivateToken)
                        {
                            // An existing row is changed only when activation was requested; a
                            // re-assignment without activation leaves its Activated value as it
                            // was.
                            existingTokenAssignment.Activated = azureAdAssignTokenResult.ActivationError == false;

                            await _asyncTokenAssignmentRepository.UpdateAsync(existingTokenAssignment);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "An error occured whilst saving Token Assignment db record");
                    }
                }

                // Every follow-up step below, and the final progress event, starts only after this
                // fixed 1500 ms pause.
                await Task.Delay(1500);

                // Collects warnings from the optional steps, each ending in an HTML line break.
                // They are appended to the success message instead of failing the assignment,
                // which has already gone through.
                var safeIdTokenInstallErrorMessage = "";

                // Setting OATH as the default sign-in method needs its own permission on the user.
                // Lacking that permission, or a failure in the call, only sets a warning.
                if (azureTokenAssignmentRequest.SetCodeAsDefaultSignIn == true)
                {
                    var canOperateADUser = await PermissionsHelper.CanUserOperateResource(azureTokenAssignmentRequest.PermissionsClaimValue, adUser, "SDSM");

                    if (!canOperateADUser)
                    {
                        safeIdTokenInstallErrorMessage = "You are not authorized to set the Default Sign In Method for this user<br>";
                    }
                    else
                    {
                        try
                        {
                            await _azureUserAuthenticationMethodsService.SetUserDefaultSignInMethod(identitySource, azureTokenAssignmentRequest.Upn, "oath", azureTokenAssignmentRequest.UserIdMakingRequest, azureTokenAssignmentRequest.AzureKeyVaultId);
                        }
                        catch
                        {
                            safeIdTokenInstallErrorMessage = "An error occured whilst updating the Default Sign In Method for this user<br>";
                        }
                    }
                }


                if (azureTokenAssignmentRequest.SafeIdTokenInstallType != SafeIdTokenInstallType.None)
                {
                    string password = null;
                    // One password, generated only when the policy encrypts QR codes, is passed to
                    // both the QR email and the app push, so a QrCodeAndSafeIdApp install uses the
                    // same password for both. Otherwise null is passed.
                    if (otpTokenPolicy.QREncrypted == true)
                    {
                        password = _safeIdService.GenerateRandomPassword(otpTokenPolicy.QRPassLength, otpTokenPolicy.QRPassComplexity);
                    }

                    // QrCodeAndSafeIdApp matches both this condition and the next one, so it sends
                    // the email and then pushes to the app.
                    if (azureTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCode
                        || azureTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCodeAndSafeIdApp)
                    {
                        var canCreateQrEmail = await PermissionsHelper.CanUserOperateResource(azureTokenAssignmentRequest.PermissionsClaimValue, adUser, "CQR");

                        if (canCreateQrEmail)
                        {
                            try
                            {
                                await _safeIdService.SendQrCode(oathToken, (OathOtpTokenProduct)oathToken.TokenProduct,
                                    organisation, new Entities.Email.EmailAddress()
                                    {
                                        Address = azureTokenAssignmentRequest.EmailForQr,
                                        Name = azureTokenAssignmentRequest.EmailNameForQr
                                    }, otpTokenPolicy, azureTokenAssignmentRequest.Upn, azureTokenAssignmentRequest.Upn, password);
                            }
                            catch (Exception e)
                            {
                                safeIdTokenInstallErrorMessage = "Error occured whilst trying to Send SafeID QR code email. " + e.Message + "<br>";
                            }
                        }
                        else
                        {
                            // This line and the catch above use plain assignment, so either
                            // message replaces one left by the default-sign-in step; the app-push
                            // messages below append instead.
                            safeIdTokenInstallErrorMessage = "Unable to send SafeID Token QR Code as you do not have permission to do so for users from this User Directory<br>";
                        }
                    }
                    if (azureTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.SafeIdApp
                                             || azureTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCodeAndSafeIdApp)
                    {
                        // The app push needs its own permission on the user. As with the QR email,
                        // a denial or an exception becomes a warning and does not undo the
                        // assignment.
                        var canPushToSafeIdApp = await PermissionsHelper.CanUserOperateResource(azureTokenAssignmentRequest.PermissionsClaimValue, adUser, "IAT");

                        if (canPushToSafeIdApp)
                        {
                            try
                            {
                                await _safeIdService.PushTokenToSafeIdAppService(oathToken, (OathOtpTokenProduct)oathToken.TokenProduct,
                                    organisation, new Entities.Email.EmailAddress()
                                    {
                                        Address = azureTokenAssignmentRequest.EmailForQr,
                                        Name = azureTokenAssignmentRequest.EmailNameForQr
                                    }, otpTokenPolicy, azureTokenAssignmentRequest.Upn, azureTokenAssignmentRequest.Upn,
                                    azureTokenAssignmentRequest.Upn, password);
                            }
                            catch (Exception e)
                            {
                                safeIdTokenInstallErrorMessage = safeIdTokenInstallErrorMessage + "Error occured whilst trying to push SafeID token. " + e.Message + "<br>";
                            }
                        }
                        else
                        {
                            safeIdTokenInstallErrorMessage += "Unable to send SafeID Token to the SafeID App service as you do not have permission to do so for users from this User Directory<br>";
                        }
                    }
                }

                // The activity entry uses the serial number as given on the request, not the
                // looked-up token's; the final progress message uses the token's own serial
                // number.
                await _activityLogService.Log(azureTokenAssignmentRequest.OrgId, azureTokenAssignmentRequest.NameOfUserMakingRequest,
                    azureTokenAssignmentRequest.Upn, azureTokenAssignmentRequest.IdentitySourceId, azureTokenAssignmentRequest.ServiceType,
                    $"Token {azureTokenAssignmentRequest.SerialNumber} assigned to user {azureTokenAssignmentRequest.Upn}" , ErrorType.Success, ActivityType.AssignToken);

                OnTaskProgress(this, new ProgressEventArgs() { 
                    Finished = true, 
                    Message = $"Token {oathToken.SerialNumber} has been successfully assigned to user {adUser.Upn}<br>" + safeIdTokenInstallErrorMessage });
            }
            catch (LicenseException e)
            {
                // License shortages are logged with their own error type and their bare message.
                // This catch must stay before the general one, which would otherwise take them.
                await _activityLogService.Log(azureTokenAssignmentRequest.OrgId, azureTokenAssignmentRequest.NameOfUserMakingRequest,
                    azureTokenAssignmentRequest.Upn, azureTokenAssignmentRequest.IdentitySourceId,  azureTokenAssignmentRequest.ServiceType,
                    $"Token {azureTokenAssignmentRequest.SerialNumber} was not assigned to user {azureTokenAssignmentRequest.Upn}. {e.Message}", ErrorType.InsufficientLicensesError, ActivityType.AssignToken);

                OnTaskProgress(this, new ProgressEventArgs() { Finished = true, Message = e.Message, Error = true });
            }
            catch (Exception ex)
            {
                // Any other failure is logged with an error type chosen by
                // GetErrorTypeFromException and reported with an 'Error: ' prefix; the exception
                // is not rethrown.
                await _activityLogService.Log(azureTokenAssignmentRequest.OrgId, azureTokenAssignmentRequest.NameOfUserMakingRequest,
                    azureTokenAssignmentRequest.Upn, azureTokenAssignmentRequest.IdentitySourceId, azureTokenAssignmentRequest.ServiceType,
                    $"Token {azureTokenAssignmentRequest.SerialNumber} was not assigned to user {azureTokenAssignmentRequest.Upn}. {ex.Message}", GetErrorTypeFromException(ex), ActivityType.AssignToken);

                OnTaskProgress(this, new ProgressEventArgs() { Finished = true, Message = "Error: " + ex.Message, Error = true});
            }
        }

        /// <summary>
        /// Reverses an assignment. The identity source, token and token assignment may be supplied
        /// on the request; any that are null are loaded and written back onto the request object,
        /// so the caller's request is changed. A token not found locally does not stop the Azure
        /// removal. It only skips the token permission check, the database delete and the SafeID
        /// app removal.
        /// </summary>
        public async Task UnassignTokenFromAzureAdUser(AzureAdTokenUnassignmentRequest azureAdTokenUnassignmentRequest)
        {
            OnTaskProgress(this, new ProgressEventArgs() { Finished = false, Message = "Started Unassignment Process" });

            try
            {
                // Same license check as assignment, so an organisation without the license can
                // neither assign nor unassign.
                var licensesAvailable = await _licenseService.DoesOrganisationHaveEnoughLicenses(
                   azureAdTokenUnassignmentRequest.OrgId,
                   azureAdTokenUnassignmentRequest.ServiceType == ServiceType.AdminConsole ? LicenseType.MyTokenPortalU2FAzureAdSync : LicenseType.MyTokenPortalOathAzureAdSync);
                if (!licensesAvailable)
                {
                    throw new LicenseException();
                }

                if (azureAdTokenUnassignmentRequest.AzureAdIdentitySource == null)
                {
                    azureAdTokenUnassignmentRequest.AzureAdIdentitySource = (AzureAdIdentitySource)await _asyncIdentitySourceRepository.GetByIdAsync(azureAdTokenUnassignmentRequest.IdentitySourceId);
                }

                AzureAdUser adUser;

                // With a known assignment the user is found by the Azure user id stored on it;
                // without one, by the request's UPN.
                if (azureAdTokenUnassignmentRequest.TokenAssignment == null)
                {
                    adUser = await _azureADService.GetUserFromAzureAD(azureAdTokenUnassignmentRequest.AzureAdIdentitySource, azureAdTokenUnassignmentRequest.Upn);
                }
                else
                {
                    adUser = await _azureADService.GetUserFromAzureById(azureAdTokenUnassignmentRequest.AzureAdIdentitySource, azureAdTokenUnassignmentRequest.TokenAssignment.IdentitySourceUserUuid);
                }

                if (adUser == null)
                {
                    throw new ArgumentException("AD User not found");
                }

                var canOperateUser = await PermissionsHelper.CanUserOperateResource(azureAdTokenUnassignmentRequest.PermissionsClaimValue, adUser, "USN");

                if (!canOperateUser)
                {
                    throw new AuthorizationException("You are not authorized to unassign Tokens from this user");
                }

                // The token is looked up by organisation and serial number with SingleOrDefault,
                // so it stays null when no local token matches.
                if (azureAdTokenUnassignmentRequest.Token == null)
                {
                    azureAdTokenUnassignmentRequest.Token = await _asyncTokenRepository.SingleOrDefaultAsync(
                        new TokenSpecification(azureAdTokenUnassignmentRequest.OrgId, azureAdTokenUnassignmentRequest.SerialNumber));
                }

                // The token store permission is checked only when a token was found; a null token
                // skips this check.
                if (azureAdTokenUnassignmentRequest.Token != null)
                {
                    var canOperateResource = await PermissionsHelper.CanUserOperateResource(azureAdTokenUnassignmentRequest.PermissionsClaimValue, azureAdTokenUnassignmentRequest.Token, "USN");

                    if (!canOperateResource)
                    {
                        throw new AuthorizationException("You are not authorized to unassign Tokens from this Token Store");
                    }
                }

                OnTaskProgress(this, new ProgressEventArgs() { Finished = false, Message = "Token Unassigment in Azure Started" });

                // Both services get the found token's serial number when there is one, otherwise
                // the serial from the request. The V2 service also gets the token id, or null.
                if (azureAdTokenUnassignmentRequest.AzureAdIdentitySource.UseNewApi == false)
                {
                    await _azureADTokenService.UnassignToken(azureAdTokenUnassignmentRequest.AzureAdIdentitySource, adUser.Upn, 
                                                    azureAdTokenUnassignmentRequest.Token != null ? azureAdTokenUnassignmentRequest.Token.SerialNumber : azureAdTokenUnassignmentRequest.SerialNumber, azureAdTokenUnassignmentRequest.UserIdMakingRequest,
                                                    azureAdTokenUnassignmentRequest.AzureKeyVaultId);
                }
                else
                {
                    await _azureAdV2TokenService.UnassignToken(azureAdTokenUnassignmentRequest.AzureAdIdentitySource,
                                                                adUser.Upn, azureAdTokenUnassignmentRequest.Token?.TokenId,
                                                                azureAdTokenUnassignmentRequest.Token != null ? azureAdTokenUnassignmentRequest.Token.SerialNumber : azureAdTokenUnassignmentRequest.SerialNumber);
                }

                // The local assignment row is deleted only when a token is known. If no row was
                // supplied, it is looked up by token, identity source and Azure user id. A failed
                // delete is only logged, because Azure has already removed the token.
                if (azureAdTokenUnassignmentRequest.Token != null)
                {
                    if (azureAdTokenUnassignmentRequest.TokenAssignment == null)
                    {
                        azureAdTokenUnassignmentRequest.TokenAssignment = await _asyncTokenAssignmentRepository
                                .FirstOrDefaultAsync(
                                    new TokenAssignmentByIdentitySourceIdAndUserUuidAndTokenIdSpecification(azureAdTokenUnassignmentRequest.Token.TokenId, azureAdTokenUnassignmentRequest.AzureAdIdentitySource.IdentitySourceId, adUser.Id)
                                );
                    }

                    if (azureAdTokenUnassignmentRequest.TokenAssignment != null)
                    {
                        try
                        {
                            await _asyncTokenAssignmentRepository.DeleteAsync(azureAdTokenUnassignmentRequest.TokenAssignment);
                        }
                        catch (Exception e)
                        {
                            _logger.LogError(e, "Error occured whilst deleting assignment DB record");
                        }
                    }
                }

                // Same fixed 1500 ms pause as in assignment, before the follow-up step and the
                // final events.
                await Task.Delay(1500);

                var safeIdAppWarning = "";

                // Removal from the SafeID app runs inside its own try. A denied permission, an
                // absent local token or a service failure all become the warning below rather than
                // failing the unassignment.
                if (azureAdTokenUnassignmentRequest.RemoveTokenFromSafeIdApp == true)
                {
                    try
                    {
                        var canOperateUserRemoveTokenFromAppSv = await PermissionsHelper.CanUserOperateResource(azureAdTokenUnassignmentRequest.PermissionsClaimValue, adUser, "RAT");


                        if (canOperateUserRemoveTokenFromAppSv == false)
                        {
                            throw new AuthorizationException("You are not authorized to remove Tokens from this users SafeID App");
                        }

                        // The organisation is loaded only here, because the SafeID app service is
                        // the only step in this method that needs it.
                        var organisation = await _asyncOrganisationRepository.GetByIdAsync(azureAdTokenUnassignmentRequest.OrgId);

                        if (azureAdTokenUnassignmentRequest.Token == null)
                        {
                            throw new ArgumentException("Token not found in STS");
                        }

                        await _safeIdService.RemoveTokenFromAllAppsInSafeIdAppService(organisation, adUser.Upn, azureAdTokenUnassignmentRequest.Token.TokenId);
                    }
                    catch (Exception e)
                    {
                        safeIdAppWarning = " . Removing token from the SafeID App Failed. " + e.Message;
                    }
                }
                
                // A Finished event carrying any warning is raised before the activity log write; a
                // second Finished event with the plain completion text follows it.
                OnTaskProgress(this, new ProgressEventArgs() { Finished = true, Message = "Token Unassignment Complete" + safeIdAppWarning });

                // As in assignment, the log text uses the request's serial number and UPN.
                await _activityLogService.Log(azureAdTokenUnassignmentRequest.OrgId, azureAdTokenUnassignmentRequest.NameOfUserMakingRequest,
                    azureAdTokenUnassignmentRequest.Upn, azureAdTokenUnassignmentRequest.IdentitySourceId, azureAdTokenUnassignmentRequest.ServiceType,
                    $"Token {azureAdTokenUnassignmentRequest.SerialNumber} was uassigned from user {azureAdTokenUnassignmentRequest.Upn}", ErrorType.Success, ActivityType.UnassignToken);

                OnTaskProgress(this, new ProgressEventArgs() { Finished = true, Message = "Token Unassignment Complete" });
            }
            catch (LicenseException e)
            {
                // Catch order and error types match the assignment method: license shortages
                // first, then everything else mapped through GetErrorTypeFromException.
                await _activityLogService.Log(azureAdTokenUnassignmentRequest.OrgId, azureAdTokenUnassignmentRequest.NameOfUserMakingRequest,
                    azureAdTokenUnassignmentRequest.Upn, azureAdTokenUnassignmentRequest.IdentitySourceId, azureAdTokenUnassignmentRequest.ServiceType,
                    $"Token {azureAdTokenUnassignmentRequest.SerialNumber} was not uassigned from user {azureAdTokenUnassignmentRequest.Upn}. {e.Message}", ErrorType.InsufficientLicensesError, ActivityType.UnassignToken);

                OnTaskProgress(this, new ProgressEventArgs() { Finished = true, Message = e.Message, Error = true });
            }
            catch (Exception ex)
            {
                // Failures are logged and reported through a progress event with Error set; the
                // exception is not rethrown.
                await _activityLogService.Log(azureAdTokenUnassignmentRequest.OrgId, azureAdTokenUnassignmentRequest.NameOfUserMakingRequest,
                    azureAdTokenUnassignmentRequest.Upn, azureAdTokenUnassignmentRequest.IdentitySourceId, azureAdTokenUnassignmentRequest.ServiceType,
                    $"Token {azureAdTokenUnassignmentRequest.SerialNumber} was not uassigned from user {azureAdTokenUnassignmentRequest.Upn}. {ex.Message}", GetErrorTypeFromException(ex), ActivityType.UnassignToken);

                OnTaskProgress(this, new ProgressEventArgs() { Finished = true, Message = "Error: " + ex.Message, Error = true });

            }
        }

    }
}
