/*
 * Runs SafeID token operations for one Okta or Azure AD user: it builds a QR code image, emails a
 * QR code, pushes a token to the SafeID app, or removes a token from every app there. Each method
 * follows the same order of steps. It loads the OTP token policy and organisation, then resolves
 * the user, checks the caller's permission claim against an action code, and confirms the token is
 * assigned to that user in the external directory. Only then does it load the OATH token with its
 * product and call the SafeID service. Progress, results and failures all go out through the
 * shared OnTaskProgress event instead of return values or exceptions. The two private variants
 * start from an existing TokenAssignment and delete it when the directory no longer shows the
 * token.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Entities.AzureAuthenticationMethods;
using ApplicationCore.Entities.Email;
using ApplicationCore.EventArguments;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;

namespace ApplicationCore.Services;

using System;
using System.Linq;
using System.Threading.Tasks;

public partial class UserTokenAssignmentService : IUserTokenAssignmentService
{
    /// <summary>
    /// Create SafeID QR code for Okta user and token
    /// </summary>
    /// <param name="oktaTokenSafeIdQrCodeRequest"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    public async Task GenerateOktaSafeIdQrCode(OktaTokenSafeIdQrCodeRequest oktaTokenSafeIdQrCodeRequest)
    {
        // The start event is raised before the try block, so an exception thrown while raising it
        // reaches the caller directly instead of becoming an error event; every later failure ends
        // as a final event with Error set.
        OnTaskProgress.Invoke(this,
            new ProgressEventArgs { Finished = false, Message = "Started SafeID QR Code Generation Process" });

        // The method returns normally whether it succeeds or fails; the generated QR code reaches
        // the caller only as the TaskReport of the last progress event.
        try
        {
            // Policy and organisation are both keyed by the request's OrgId, not by anything on
            // the user, and are passed unchanged to the SafeID service at the end.
            OtpTokenPolicyByOrgIdSpecification orgTokenPolicyFound =
                new OtpTokenPolicyByOrgIdSpecification(oktaTokenSafeIdQrCodeRequest.OrgId);
            OtpTokenPolicy oktaTokenPolicies = await _asyncOtpTokenPolicyRepository.FirstAsync(orgTokenPolicyFound);
            Organisation organisation = await _asyncOrganisationRepository.GetByIdAsync(oktaTokenSafeIdQrCodeRequest.OrgId);

            IdentitySource identitySource =
                await _asyncIdentitySourceRepository.GetByIdAsync(oktaTokenSafeIdQrCodeRequest.IdentitySourceId);

            // The explicit cast throws InvalidCastException when the identity source is not an
            // Okta source; the catch below turns that into an "Error: ..." event.
            OktaUser oktaUser = await _oktaService.GetOktaUser((OktaIdentitySource)identitySource, oktaTokenSafeIdQrCodeRequest.OktaUserId);

            // The user's existence is checked before permissions, so a missing user is reported as
            // "User not found in Okta" and the permission helper is never called with a null user.
            if (oktaUser == null)
            {
                throw new ArgumentException("User not found in Okta");
            }

            // The helper receives the caller's permissions claim, the resolved Okta user and the
            // action code "CQR"; a false result stops the process before any token is read.
            if (!await PermissionsHelper.CanUserOperateResource(oktaTokenSafeIdQrCodeRequest.PermissionsClaimValue,oktaUser, "CQR"))
            {
                throw new AuthorizationException("You are not authorized to create QR Codes for this user");
            }

            OnTaskProgress.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Getting Token" });

            // Assignment is confirmed against Okta itself by fetching the user's tokens and
            // matching on TokenId. Example: if Okta lists tokens 7 and 9 for the user and the
            // request carries TokenId 8, Any is false and this branch runs.
            if (!(await GetOktaUserTokens((OktaIdentitySource)identitySource, oktaTokenSafeIdQrCodeRequest.OktaUserId)).Any(x => x.TokenId == oktaTokenSafeIdQrCodeRequest.TokenId))
            {
                // Before failing, the local TokenAssignment for the same token, identity source
                // and user is looked up so the local store stops recording an assignment Okta does
                // not show; with no such row, only the error is raised.
                TokenAssignment ta = await _asyncTokenAssignmentRepository.FirstOrDefaultAsync(new TokenAssignmentByIdentitySourceIdAndUserUuidAndTokenIdSpecification(
                    oktaTokenSafeIdQrCodeRequest.TokenId, identitySource.IdentitySourceId,
                    oktaTokenSafeIdQrCodeRequest.OktaUserId));
                if(ta != null)
                {
                    await _asyncTokenAssignmentRepository.DeleteAsync(ta);
                }
                // The exception is thrown after the delete has completed, so the removal stays in
                // place even though the caller receives an error event.
                throw new ArgumentException("Token not assigned to user in Okta");
            }

            OnTaskProgress.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Token Found" });

            // The token is loaded together with its product because the product is cast to
            // OathOtpTokenProduct in the next call; a product of any other type would throw
            // InvalidCastException and be reported as an error.
            OathOtpToken oathToken =
                await _oathTokenRepository.GetOathOtpTokenWithTokenProduct(oktaTokenSafeIdQrCodeRequest.TokenId);

            OnTaskProgress.Invoke(this,
                new ProgressEventArgs { Finished = false, Message = "Generating SafeID QR Code" });


            // The Okta login and the Okta user id are passed as two separate user values, whereas
            // the Azure paths pass the Upn for both.
            GetQrCodeImageBase64StringResult result = _safeIdService.GetQrCodeImageBase64String(oathToken,
                (OathOtpTokenProduct)oathToken.TokenProduct, organisation, oktaUser.Profile.Login, oktaTokenPolicies, oktaUser.Id);
            // This is the only place the result leaves the method: it is attached as TaskReport to
            // the finished event.
            OnTaskProgress.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = true, Message = "SafeID QR Code Generated", TaskReport = result
                });

        }
        catch (Exception e)
        {
            // Every exception, AuthorizationException included, ends the same way: Finished and
            // Error are true and the message is prefixed with "Error: ". Callers tell outcomes
            // apart by the Error flag, not by exception type.
            OnTaskProgress.Invoke(this,
                new ProgressEventArgs { Finished = true, Message = "Error: " + e.Message, Error = true });
        }
    }

    /// <summary>
    /// Send SafeID QR code for Azure AD user and token
    /// </summary>
    /// <param name="azureAdTokenSafeIdQrCodeEmailRequest"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    public async Task EmailAdTokenSafeIdQrCode(AzureAdTokenSafeIdQrCodeEmailRequest azureAdTokenSafeIdQrCodeEmailRequest)
    {
        // Follows the same event protocol as GenerateOktaSafeIdQrCode, but the QR code is emailed
        // by the SafeID service to the address in the request and is never returned.
        OnTaskProgress.Invoke(this,
            new ProgressEventArgs { Finished = false, Message = "Started SafeID QR Code Generation Process" });

        try
        {
            OtpTokenPolicyByOrgIdSpecification orgTokenPolicyFound =
                new OtpTokenPolicyByOrgIdSpecification(azureAdTokenSafeIdQrCodeEmailRequest.OrgId);
            OtpTokenPolicy oktaTokenPolicies = await _asyncOtpTokenPolicyRepository.FirstAsync(orgTokenPolicyFound);
            Organisation organisation = await _asyncOrganisationRepository.GetByIdAsync(azureAdTokenSafeIdQrCodeEmailRequest.OrgId);

            IdentitySource identitySource =
                await _asyncIdentitySourceRepository.GetByIdAsync(azureAdTokenSafeIdQrCodeEmailRequest.IdentitySourceId);

            // The cast throws InvalidCastException when the identity source is not an Azure AD
            // source; the catch reports it as an error event.
            AzureAdIdentitySource azureIdentitySource = (AzureAdIdentitySource)identitySource;

            AzureAdUser adUser;
            // Upn takes precedence, and UserUuid is used only when Upn is null, empty or
            // whitespace. Example: a Upn of "  " together with a UserUuid makes the lookup go by
            // id.
            if (!string.IsNullOrWhiteSpace(azureAdTokenSafeIdQrCodeEmailRequest.Upn))
            {
                adUser = await _azureADService.GetUserFromAzureAD(azureIdentitySource, azureAdTokenSafeIdQrCodeEmailRequest.Upn);
            }
            else
            {
                adUser = await _azureADService.GetUserFromAzureById(azureIdentitySource, azureAdTokenSafeIdQrCodeEmailRequest.UserUuid);
            }

            if (adUser == null)
            {
                throw new ArgumentException("User not found in Azure");
            }

            // Uses the same "CQR" action code as the Okta QR paths, and is checked before the
            // token is looked up.
            if (!await PermissionsHelper.CanUserOperateResource(azureAdTokenSafeIdQrCodeEmailRequest.PermissionsClaimValue, adUser,
                    "CQR"))
            {
                throw new AuthorizationException("You are not authorized to create QR Codes for this user");
            }

            Token? token;
            // The token is resolved in one of two ways. With a TokenId it is read directly;
            // without one, it is searched by org id, serial number and manufacturer, and at most
            // one match is expected.
            if (!azureAdTokenSafeIdQrCodeEmailRequest.TokenId.HasValue)
            {
                TokenSpecification tokenSpecification = new TokenSpecification(
                    azureAdTokenSafeIdQrCodeEmailRequest.OrgId, azureAdTokenSafeIdQrCodeEmailRequest.SerialNumber,
                    azureAdTokenSafeIdQrCodeEmailRequest.Manufacturer);

                token = await _asyncTokenRepository.SingleOrDefaultAsync(tokenSpecification);
            }
            else
            {
                // The int cast cannot fail here because the branch above has already checked
                // HasValue.
                token = await _asyncTokenRepository.GetByIdAsync((int)azureAdTokenSafeIdQrCodeEmailRequest.TokenId);
            }

            // A null token skips every check and falls through to the "Token not found in STS"
            // error at the end of the try block.
            if (token != null)
            {
                // The token and its product are loaded before the assignment is verified, so a
                // failed check has already spent this read; they are used only by the send step
                // further down.
                OathOtpToken oathToken = await _oathTokenRepository.GetOathOtpTokenWithTokenProduct(token.TokenId);

                OnTaskProgress.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Token Found" });

                // The identity source's UseNewApi flag picks the Azure API that verifies the
                // assignment. Both branches match on the token's serial number and raise the same
                // error when it is absent. The legacy service also needs the requesting user's id
                // and the Key Vault id from the request.
                if (!azureIdentitySource.UseNewApi)
                {
                    // This legacy path passes the found user's Upn, so a lookup by UserUuid
                    // works as well.
                    if (!(await _azureADTokenService.GetAdUserTokens(azureIdentitySource,
                            adUser.Upn,
                            azureAdTokenSafeIdQrCodeEmailRequest.UserIdMakingRequest,
                            azureAdTokenSafeIdQrCodeEmailRequest.AzureKeyVaultId)).Any(x =>
                            x.SerialNumber == token.SerialNumber))
                    {
                        throw new ArgumentException("Token not assigned to user in Azure");
                    }
                }
                else
                {
                    // The newer service answers the assignment question directly from the user's
                    // Upn and the token's serial number, without listing the user's tokens.
                    if (!await _azureAdV2TokenService.IsTokenAssignedToUser(azureIdentitySource,
                            adUser.Upn,
                            token.SerialNumber))
                    {
                        throw new ArgumentException("Token not assigned to user in Azure");
                    }
                }

                // This point is reached only after one of the two branches has confirmed the
                // assignment.
                OnTaskProgress.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Sending QR Code" });

                // The found user's Upn is passed for both user fields.
                await _safeIdService.SendQrCode(oathToken, (OathOtpTokenProduct)oathToken.TokenProduct,
                    organisation,
                    new EmailAddress { Address = azureAdTokenSafeIdQrCodeEmailRequest.Email, Name = azureAdTokenSafeIdQrCodeEmailRequest.EmailName }, oktaTokenPolicies,
                    adUser.Upn, adUser.Upn);

                // The success event carries no TaskReport; the email delivery itself is the
                // result.
                OnTaskProgress.Invoke(this,
                    new ProgressEventArgs { Finished = true, Message = "SafeID QR Code Sent" });
                // Returning here keeps the success path away from the throw below, which serves
                // only the case where no token was found.
                return;
            }

            // Reached only when both the id lookup and the serial-number lookup came back with no
            // token.
            throw new ArgumentException("Token not found in STS");
        }
        catch (Exception e)
        {
            OnTaskProgress.Invoke(this,
                new ProgressEventArgs { Finished = true, Message = "Error: " + e.Message, Error = true });
        }
    }

    /// <summary>
    /// Send SafeID QR code for Azure AD user and token
    /// </summary>
    /// <param name="azureAdIdentitySource"></param>
    /// <param name="permissionsClaimValue"></param>
    /// <param name="tokenAssignment"></param>
    /// <param name="email"></param>
    /// <param name="emailName"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    private async Task EmailAdSoftwareOathTokenSafeIdQrCode(AzureAdIdentitySource azureAdIdentitySource, string permissionsClaimValue, TokenAssignment tokenAssignment, string email, string emailName)
    {
        // A private variant driven by an existing TokenAssignment rather than a request. The user,
        // the token and the Azure authentication method id all come from the assignment, while the
        // email address and permission claim are supplied by the caller.
        OnTaskProgress.Invoke(this,
            new ProgressEventArgs { Finished = false, Message = "Started SafeID QR Code Generation Process" });

        try
        {
            // The user is always looked up by the assignment's IdentitySourceUserUuid; there is no
            // Upn path here.
            AzureAdUser adUser = await _azureADService.GetUserFromAzureById(azureAdIdentitySource, tokenAssignment.IdentitySourceUserUuid);

            if (adUser == null)
            {
                // A missing user is raised as AuthorizationException here, unlike the public
                // methods, but the catch reports both exception types in the same way.
                throw new AuthorizationException("Ad user not found");
            }

            // The org id comes from the resolved user rather than from a request, which is why the
            // policy and organisation can only be loaded after the user is found.
            OtpTokenPolicyByOrgIdSpecification orgTokenPolicyFound =
                new OtpTokenPolicyByOrgIdSpecification(adUser.OrgId);
            OtpTokenPolicy oktaTokenPolicies = await _asyncOtpTokenPolicyRepository.FirstAsync(orgTokenPolicyFound);
            Organisation organisation = await _asyncOrganisationRepository.GetByIdAsync(adUser.OrgId);

            if (!await PermissionsHelper.CanUserOperateResource(permissionsClaimValue, adUser,
                    "CQR"))
            {
                throw new AuthorizationException("You are not authorized to create QR Codes for this user");
            }

            // The token to send is the one named by the assignment's TokenId; no serial-number
            // lookup happens on this path.
            OathOtpToken oathToken = await _oathTokenRepository.GetOathOtpTokenWithTokenProduct(tokenAssignment.TokenId);

            OnTaskProgress.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Token Found" });

            // Verification asks Azure for the user's software OATH authentication method by the
            // assignment's ExternalTokenId, rather than matching serial numbers as the public
            // Azure paths do.
            AzureSoftwareOathAuthenticationMethod
                azureUserAuthenticationMethods = await _azureUserAuthenticationMethodsService.GetAzureSoftwareOathAuthenticationMethod(
                    azureAdIdentitySource, tokenAssignment.IdentitySourceUserUuid,
                    tokenAssignment.ExternalTokenId);

            // A null result means Azure holds no matching method for the user. The local
            // assignment is deleted first and the error raised afterwards, so the deletion stands
            // even though the caller sees a failure.
            if (azureUserAuthenticationMethods == null)
            {
                await _asyncTokenAssignmentRepository.DeleteAsync(tokenAssignment);
                throw new ArgumentException("Token not assigned to user in Azure");
            }

            OnTaskProgress.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Sending QR Code" });

            // The email goes to the caller-supplied address, with the user's Upn as both user
            // values, just as in EmailAdTokenSafeIdQrCode.
            await _safeIdService.SendQrCode(oathToken, (OathOtpTokenProduct)oathToken.TokenProduct,
                organisation,
                new EmailAddress { Address = email, Name = emailName }, oktaTokenPolicies,
                adUser.Upn, adUser.Upn);

            // Reported only after SendQrCode has completed without throwing.
            OnTaskProgress.Invoke(this,
                new ProgressEventArgs { Finished = true, Message = "SafeID QR Code Sent" });
        }
        catch (Exception e)
        {
            // Any failure, including the delete above, ends as a single error event, and nothing
            // is rethrown.
            OnTaskProgress.Invoke(this,
                new ProgressEventArgs { Finished = true, Message = "Error: " + e.Message, Error = true });
        }
    }

    /// <summary>
    /// Send SafeID QR code for Okta user and token
    /// </summary>
    /// <param name="oktaTokenSafeIdQrCodeEmailRequest"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    public async Task EmailOktaSafeIdQrCode(OktaTokenSafeIdQrCodeEmailRequest oktaTokenSafeIdQrCodeEmailRequest)

    {
        // Runs the same lookups and checks as GenerateOktaSafeIdQrCode, but the QR code is emailed
        // instead of returned in the final event.
        OnTaskProgress.Invoke(this,
            new ProgressEventArgs { Finished = false, Message = "Started SafeID QR Code Generation Process" });

        try
        {
            OtpTokenPolicyByOrgIdSpecification orgTokenPolicyFound =
                new OtpTokenPolicyByOrgIdSpecification(oktaTokenSafeIdQrCodeEmailRequest.OrgId);
            OtpTokenPolicy oktaTokenPolicies = await _asyncOtpTokenPolicyRepository.FirstAsync(orgTokenPolicyFound);
            Organisation organisation = await _asyncOrganisationRepository.GetByIdAsync(oktaTokenSafeIdQrCodeEmailRequest.OrgId);

            IdentitySource identitySource =
                await _asyncIdentitySourceRepository.GetByIdAsync(oktaTokenSafeIdQrCodeEmailRequest.IdentitySourceId);

            // The cast and the null check that follows work as in GenerateOktaSafeIdQrCode; each
            // failure becomes an error event.
            OktaUser oktaUser = await _oktaService.GetOktaUser((OktaIdentitySource)identitySource, oktaTokenSafeIdQrCodeEmailRequest.OktaUserId);

            if (oktaUser == null)
            {
                throw new ArgumentException("User not found in Okta");
            }

            // Permission is checked with the "CQR" action code before Okta is asked for the user's
            // tokens.
            if (!await PermissionsHelper.CanUserOperateResource(oktaTokenSafeIdQrCodeEmailRequest.PermissionsClaimValue, oktaUser,
                    "CQR"))
            {
                throw new AuthorizationException("You are not authorized to create QR Codes for this user");
            }

            OnTaskProgress.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Getting Token" });

            // Unlike GenerateOktaSafeIdQrCode, a token missing from the Okta list only raises the
            // error here; no local TokenAssignment is looked up or deleted.
            if (!(await GetOktaUserTokens((OktaIdentitySource)identitySource, oktaTokenSafeIdQrCodeEmailRequest.OktaUserId))
                .Any(x => x.TokenId == oktaTokenSafeIdQrCodeEmailRequest.TokenId))
            {
                throw new ArgumentException("Token not assigned to user in Okta");
            }

            OnTaskProgress.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Token Found" });

            OathOtpToken oathToken =
                await _oathTokenRepository.GetOathOtpTokenWithTokenProduct(oktaTokenSafeIdQrCodeEmailRequest.TokenId);

            OnTaskProgress.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Sending SafeID QR Code" });

            // The Okta login and Okta user id are passed as the user values, and the recipient
            // address and display name come from the request.
            await _safeIdService.SendQrCode(oathToken, (OathOtpTokenProduct)oathToken.TokenProduct,
                organisation,
                new EmailAddress { Address = oktaTokenSafeIdQrCodeEmailRequest.Email, Name = oktaTokenSafeIdQrCodeEmailRequest.EmailName }, oktaTokenPolicies,
                oktaUser.Profile.Login, oktaUser.Id);

            OnTaskProgress.Invoke(this,
                new ProgressEventArgs { Finished = true, Message = "SafeID QR Code sent" });
        }
        catch (Exception e)
        {
            OnTaskProgress.Invoke(this,
                new ProgressEventArgs { Finished = true, Message = "Error: " + e.Message, Error = true });
        }
    }

    /// <summary>
    /// Install token on SafeID App for Azure AD user and token
    /// </summary>
    /// <param name="azureAdTokenSafeIdAppTokenInstallRequest"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    public async Task InstallAdTokenOnSafeIdApp(AzureAdTokenSafeIdAppTokenInstallRequest azureAdTokenSafeIdAppTokenInstallRequest)
    {
        // Resolves the user and token exactly as EmailAdTokenSafeIdQrCode does, but checks the
        // "IAT" action code and ends by pushing the token to the SafeID app instead of emailing a
        // QR code.
        OnTaskProgress.Invoke(this,
            new ProgressEventArgs { Finished = false, Message = "Started SafeID App Token Install Process" });

        try
        {
            OtpTokenPolicyByOrgIdSpecification orgTokenPolicyFound =
                new OtpTokenPolicyByOrgIdSpecification(azureAdTokenSafeIdAppTokenInstallRequest.OrgId);
            OtpTokenPolicy oktaTokenPolicies = await _asyncOtpTokenPolicyRepository.FirstAsync(orgTokenPolicyFound);
            Organisation organisation = await _asyncOrganisationRepository.GetByIdAsync(azureAdTokenSafeIdAppTokenInstallRequest.OrgId);

            IdentitySource identitySource =
                await _asyncIdentitySourceRepository.GetByIdAsync(azureAdTokenSafeIdAppTokenInstallRequest.IdentitySourceId);

            AzureAdIdentitySource azureIdentitySource = (AzureAdIdentitySource)identitySource;

            AzureAdUser adUser;
            // The same Upn-first rule applies: a blank Upn switches the lookup to UserUuid.
            if (!string.IsNullOrWhiteSpace(azureAdTokenSafeIdAppTokenInstallRequest.Upn))
            {
                adUser = await _azureADService.GetUserFromAzureAD(azureIdentitySource,
                    azureAdTokenSafeIdAppTokenInstallRequest.Upn);
            }
            else
            {
                adUser = await _azureADService.GetUserFromAzureById(azureIdentitySource,
                    azureAdTokenSafeIdAppTokenInstallRequest.UserUuid);
            }

            if (adUser == null)
            {
                throw new ArgumentException("User not found in Azure");
            }

            // A permission failure here stops the process before the token is resolved, so no
            // token data is read for an unauthorized caller.
            if (!await PermissionsHelper.CanUserOperateResource(azureAdTokenSafeIdAppTokenInstallRequest.PermissionsClaimValue, adUser,
                    "IAT"))
            {
                throw new AuthorizationException("You are not authorized to install tokens on the SafeID App for this user");
            }

            Token? token;
            // The token is found by TokenId when one is given, otherwise by org id, serial number
            // and manufacturer.
            if (!azureAdTokenSafeIdAppTokenInstallRequest.TokenId.HasValue)
            {
                TokenSpecification tokenSpecification = new TokenSpecification(azureAdTokenSafeIdAppTokenInstallRequest.OrgId, azureAdTokenSafeIdAppTokenInstallRequest.SerialNumber,
                    azureAdTokenSafeIdAppTokenInstallRequest.Manufacturer);

                token = await _asyncTokenRepository.SingleOrDefaultAsync(tokenSpecification);
            }
            else
            {
                token = await _asyncTokenRepository.GetByIdAsync((int)azureAdTokenSafeIdAppTokenInstallRequest.TokenId);
            }

            // A null token falls through to the "Token not found in STS" error after the if block.
            if (token != null)
            {
                // The token and its product are both needed by PushTokenToSafeIdAppService below;
                // the product cast throws for a product that is not an OathOtpTokenProduct.
                OathOtpToken oathToken = await _oathTokenRepository.GetOathOtpTokenWithTokenProduct(token.TokenId);

                OnTaskProgress.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Token Found" });

                // The assignment check matches EmailAdTokenSafeIdQrCode: the legacy API lists
                // tokens and compares serial numbers, while the newer API checks serial number and
                // Upn directly.
                if (!azureIdentitySource.UseNewApi)
                {
                    if (!(await _azureADTokenService.GetAdUserTokens(azureIdentitySource,
                            adUser.Upn,
                            azureAdTokenSafeIdAppTokenInstallRequest.UserIdMakingRequest,
                            azureAdTokenSafeIdAppTokenInstallRequest.AzureKeyVaultId)).Any(x =>
                            x.SerialNumber == token.SerialNumber))
                    {
                        throw new ArgumentException("Token not assigned to user in Azure");
                    }
                }
                else
                {
                    if (!await _azureAdV2TokenService.IsTokenAssignedToUser(azureIdentitySource,
                            adUser.Upn,
                            token.SerialNumber))
                    {
                        throw new ArgumentException("Token not assigned to user in Azure");
                    }
                }

                OnTaskProgress.Invoke(this,
                    new ProgressEventArgs { Finished = false, Message = "Installing Token on SafeID App" });

                // The user's Upn fills all three user values of the push, and the email address
                // and name come from the request.
                await _safeIdService.PushTokenToSafeIdAppService(oathToken, (OathOtpTokenProduct)oathToken.TokenProduct,
                    organisation,
                    new EmailAddress { Address = azureAdTokenSafeIdAppTokenInstallRequest.Email, Name = azureAdTokenSafeIdAppTokenInstallRequest.EmailName }, oktaTokenPolicies,
                    adUser.Upn, adUser.Upn, adUser.Upn);

                OnTaskProgress.Invoke(this,
                    new ProgressEventArgs { Finished = true, Message = "Token Installed on SafeID App Successfully" });
                // Returning keeps the success path away from the not-found throw that follows.
                return;
            }

            throw new ArgumentException("Token not found in STS");
        }
        catch (Exception e)
        {
            // Failures from the push itself are reported in the same "Error: " form as failures
            // from the lookups.
            OnTaskProgress.Invoke(this,
                new ProgressEventArgs { Finished = true, Message = "Error: " + e.Message, Error = true });
        }
    }

    /// <summary>
    /// Install token on SafeID App for Azure AD user and token
    /// </summary>
    /// <param name="azureAdIdentitySource"></param>
    /// <param name="permissionsClaimValue"></param>
    /// <param name="tokenAssignment"></param>
    /// <param name="email"></param>
    /// <param name="emailName"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    /// <exception cref="AuthorizationException"></exception>
    private async Task InstallAdSoftwareOathTokenOnSafeIdApp(AzureAdIdentitySource azureAdIdentitySource, string permissionsClaimValue, TokenAssignment tokenAssignment, string email, string emailName)
    {
        // A private counterpart of InstallAdTokenOnSafeIdApp that starts from an existing
        // TokenAssignment, with the email details and permission claim passed in by the caller.
        OnTaskProgress.Invoke(this,
            new ProgressEventArgs { Finished = false, Message = "Started SafeID App Token Install Process" });

        try
        {
            // The user comes from the assignment's IdentitySourceUserUuid, and a null result is
            // raised as AuthorizationException.
            AzureAdUser adUser = await _azureADService.GetUserFromAzureById(azureAdIdentitySource, tokenAssignment.IdentitySourceUserUuid);

            if (adUser == null)
            {
                throw new AuthorizationException("Ad user not found");
            }

            // The org id is taken from the resolved user, so the policy and organisation lookups
            // must follow the user lookup.
            OtpTokenPolicyByOrgIdSpecification orgTokenPolicyFound =
                new OtpTokenPolicyByOrgIdSpecification(adUser.OrgId);
            OtpTokenPolicy oktaTokenPolicies = await _asyncOtpTokenPolicyRepository.FirstAsync(orgTokenPolicyFound);
            Organisation organisation = await _asyncOrganisationRepository.GetByIdAsync(adUser.OrgId);

            // Uses the "IAT" action code, as the public install method does.
            if (!await PermissionsHelper.CanUserOperateResource(permissionsClaimValue, adUser,
                    "IAT"))
            {
                throw new AuthorizationException("You are not authorized to install tokens on the SafeID App for this user");
            }

            OathOtpToken oathToken = await _oathTokenRepository.GetOathOtpTokenWithTokenProduct(tokenAssignment.TokenId);

            OnTaskProgress.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Token Found" });

            // The assignment is verified through the user's Azure software OATH authentication
            // method named by ExternalTokenId, not by serial number.
            AzureSoftwareOathAuthenticationMethod
                azureUserAuthenticationMethods = await _azureUserAuthenticationMethodsService.GetAzureSoftwareOathAuthenticationMethod(
                    azureAdIdentitySource, tokenAssignment.IdentitySourceUserUuid,
                    tokenAssignment.ExternalTokenId);

            // When Azure has no such method, the local assignment is deleted before the error is
            // raised, the same as in EmailAdSoftwareOathTokenSafeIdQrCode.
            if (azureUserAuthenticationMethods == null)
            {
                await _asyncTokenAssignmentRepository.DeleteAsync(tokenAssignment);
                throw new ArgumentException("Token not assigned to user in Azure");
            }

            OnTaskProgress.Invoke(this,
                new ProgressEventArgs { Finished = false, Message = "Installing Token on SafeID App" });

            // The push uses the Upn for all three user values and the caller-supplied email
            // address.
            await _safeIdService.PushTokenToSafeIdAppService(oathToken, (OathOtpTokenProduct)oathToken.TokenProduct,
                organisation,
                new EmailAddress { Address = email, Name = emailName }, oktaTokenPolicies,
                adUser.Upn, adUser.Upn, adUser.Upn);

            OnTaskProgress.Invoke(this,
                new ProgressEventArgs { Finished = true, Message = "Token Installed on SafeID App Successfully" });
        }
        catch (Exception e)
        {
            // The error event is the only signal of failure; the returned Task completes normally.
            OnTaskProgress.Invoke(this,
                new ProgressEventArgs { Finished = true, Message = "Error: " + e.Message, Error = true });
        }
    }

    /// <summary>
    /// Remove token from all apps in SafeID App for Azure AD user and token
    /// </summary>
    /// <param name="azureAdTokenSafeIdAppTokenRemovalRequest"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    public async Task RemoveAdTokenFromSafeIdApp(AzureAdTokenSafeIdAppTokenRemovalRequest azureAdTokenSafeIdAppTokenRemovalRequest)
    {
        // Resolves the user and token in the same way as the other public Azure methods, checks
        // the "RAT" action code, and asks the SafeID service to remove the token from every app of
        // that user.
        OnTaskProgress.Invoke(this,
            new ProgressEventArgs { Finished = false, Message = "Started SafeID App Token Removal Process" });

        try
        {
            OtpTokenPolicyByOrgIdSpecification orgTokenPolicyFound =
                new OtpTokenPolicyByOrgIdSpecification(azureAdTokenSafeIdAppTokenRemovalRequest.OrgId);
            await _asyncOtpTokenPolicyRepository.FirstAsync(orgTokenPolicyFound);
            // The organisation is the only org-level value the final removal call uses.
            Organisation organisation = await _asyncOrganisationRepository.GetByIdAsync(azureAdTokenSafeIdAppTokenRemovalRequest.OrgId);

            IdentitySource identitySource =
                await _asyncIdentitySourceRepository.GetByIdAsync(azureAdTokenSafeIdAppTokenRemovalRequest.IdentitySourceId);

            AzureAdIdentitySource azureIdentitySource = (AzureAdIdentitySource)identitySource;

            AzureAdUser adUser;
            // The Upn is preferred, and UserUuid is used only when the Upn is null, empty or
            // whitespace.
            if (!string.IsNullOrWhiteSpace( azureAdTokenSafeIdAppTokenRemovalRequest.Upn))
            {
                adUser = await _azureADService.GetUserFromAzureAD(azureIdentitySource,
                    azureAdTokenSafeIdAppTokenRemovalRequest.Upn);
            }
            else
            {
                adUser = await _azureADService.GetUserFromAzureById(azureIdentitySource,
                    azureAdTokenSafeIdAppTokenRemovalRequest.UserUuid);
            }

            if (adUser == null)
            {
                throw new ArgumentException("User not found in Azure");
            }

            // The removal permission is checked with its own action code, "RAT", before any token
            // lookup.
            if (!await PermissionsHelper.CanUserOperateResource(azureAdTokenSafeIdAppTokenRemovalRequest.PermissionsClaimValue,
                    adUser,
                    "RAT"))
            {
                throw new AuthorizationException("You are not authorized to remove tokens from the SafeID App for this user");
            }

            Token? token;
            // Without a TokenId, the search uses the request's AzureTokenManufacturer property
            // rather than a Manufacturer property as the other methods do.
            if (!azureAdTokenSafeIdAppTokenRemovalRequest.TokenId.HasValue)
            {
                TokenSpecification tokenSpecification = new TokenSpecification(
                    azureAdTokenSafeIdAppTokenRemovalRequest.OrgId,
                    azureAdTokenSafeIdAppTokenRemovalRequest.SerialNumber,
                    azureAdTokenSafeIdAppTokenRemovalRequest.AzureTokenManufacturer);

                token = await _asyncTokenRepository.SingleOrDefaultAsync(tokenSpecification);
            }
            else
            {
                token = await _asyncTokenRepository.GetByIdAsync((int)azureAdTokenSafeIdAppTokenRemovalRequest.TokenId);
            }

            // A null token falls through to the "Token not found in STS" error at the end of the
            // try.
            if (token != null)
            {
                // Get oathTOkenWithTokenProduct to ensure that the token product is loaded
                OathOtpToken _ = await _oathTokenRepository.GetOathOtpTokenWithTokenProduct(token.TokenId);

                OnTaskProgress.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Token Found" });

                // The legacy branch matches the resolved token's serial number against the user's
                // token list in Azure.
                if (!azureIdentitySource.UseNewApi)
                {
                    if (!(await _azureADTokenService.GetAdUserTokens(azureIdentitySource,
                            adUser.Upn,
                            azureAdTokenSafeIdAppTokenRemovalRequest.UserIdMakingRequest,
                            azureAdTokenSafeIdAppTokenRemovalRequest.AzureKeyVaultId)).Any(x =>
                            x.SerialNumber == token.SerialNumber))
                    {
                        throw new ArgumentException("Token not assigned to user in Azure");
                    }
                }
                else
                {
                    if (!await _azureAdV2TokenService.IsTokenAssignedToUser(azureIdentitySource,
                            adUser.Upn,
                            azureAdTokenSafeIdAppTokenRemovalRequest.SerialNumber))
                    {
                        throw new ArgumentException("Token not assigned to user in Azure");
                    }
                }

                OnTaskProgress.Invoke(this,
                    new ProgressEventArgs { Finished = false, Message = "Removing Token from SafeID App" });

                // Removal needs only the organisation, the user's Upn and the token id; no email
                // address, policy or OATH token is passed.
                await _safeIdService.RemoveTokenFromAllAppsInSafeIdAppService(organisation,
                    adUser.Upn,
                    token.TokenId);

                // The success event carries no TaskReport and is raised only after the removal
                // call has completed.
                OnTaskProgress.Invoke(this,
                    new ProgressEventArgs
                    {
                        Finished = true, Message = "Token Removed from SafeID App Successfully"
                    });
                // Returning keeps the success path away from the not-found throw below.
                return;
            }

            // Reached only when neither the id lookup nor the serial-number lookup found a token.
            throw new ArgumentException("Token not found in STS");
        }
        catch (Exception e)
        {
            // As in every method here, the exception is swallowed and reported as a finished error
            // event instead of being rethrown.
            OnTaskProgress.Invoke(this,
                new ProgressEventArgs { Finished = true, Message = "Error: " + e.Message, Error = true });
        }
    }
}
