/*
 * Implements SafeID app token install and removal for Azure AD and Okta users, plus Salesforce
 * token listing and unassignment, as part of the token assignment service. The progress-reporting
 * methods raise OnTaskProgress events as they go and catch their exceptions, turning them into a
 * final event with Finished and Error set instead of returning a failure to the caller. Each of
 * these methods first resolves the user from the identity provider and then checks the caller's
 * permission claim with PermissionsHelper.CanUserOperateResource. It then confirms the token is
 * assigned on the provider side before calling the SafeID service. GetSalesForceUserTokens instead
 * returns data, lets exceptions propagate, and also deletes stale local assignment records while
 * it builds its result.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Entities.Email;
using ApplicationCore.Enums;
using ApplicationCore.EventArguments;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;
using Microsoft.Extensions.Logging;

namespace ApplicationCore.Services;

public partial class UserTokenAssignmentService : IUserTokenAssignmentService
{
    /// <summary>
    /// Finds the Azure AD user by the assignment's IdentitySourceUserUuid and checks the caller's
    /// permission. It confirms that Azure still holds the software OATH method matching the
    /// assignment's ExternalTokenId, then removes the token from the user's SafeID apps, keyed on
    /// the user's Upn.
    /// </summary>
    private async Task RemoveAdSoftwareOathTokenFromSafeIdApp(AzureAdIdentitySource azureAdIdentitySource, string permissionsClaimValue, TokenAssignment tokenAssignment)
    {
        // The start event is raised before the try block, so only the steps after it are reported
        // through the catch below.
        OnTaskProgress.Invoke(this, new ProgressEventArgs
        {
            Finished = false,
            Message = "Started SafeID App Token Removal Process"
        });

        // The AuthorizationException and ArgumentException thrown below, and any failure from the
        // services, all end in the single catch, which publishes the exception message as a
        // finished error event.
        try
        {
            var adUser = await _azureADService.GetUserFromAzureById(azureAdIdentitySource, tokenAssignment.IdentitySourceUserUuid);
            if (adUser == null)
            {
                throw new AuthorizationException("Ad user not found");
            }

            var otpTokenPolicySpecification = new OtpTokenPolicyByOrgIdSpecification(adUser.OrgId);
            await _asyncOtpTokenPolicyRepository.FirstAsync(otpTokenPolicySpecification);

            // The organisation comes from the resolved AD user's OrgId, not from any request
            // value, so the SafeID call targets the organisation the user belongs to.
            var organisation = await _asyncOrganisationRepository.GetByIdAsync(adUser.OrgId);
            // A denied check throws, so nothing after this point runs for an unauthorised caller.
            var canUserRemoveTokenFromSafeIdApp = await PermissionsHelper.CanUserOperateResource(permissionsClaimValue, adUser, "RAT");
            if (!canUserRemoveTokenFromSafeIdApp)
            {
                throw new AuthorizationException("You are not authorized to remove tokens from the SafeID App for this user");
            }

            await _oathTokenRepository.GetOathOtpTokenWithTokenProduct(tokenAssignment.TokenId);

            OnTaskProgress.Invoke(this, new ProgressEventArgs
            {
                Finished = false,
                Message = "Token Found"
            });

            // Returns null when Azure has no software OATH method for this user with the stored
            // ExternalTokenId.
            var azureAuthMethod = await _azureUserAuthenticationMethodsService.GetAzureSoftwareOathAuthenticationMethod(azureAdIdentitySource, tokenAssignment.IdentitySourceUserUuid, tokenAssignment.ExternalTokenId);
            if (azureAuthMethod == null)
            {
                // The local assignment is deleted before throwing, so a token already gone from
                // Azure leaves no local record behind, even though the caller sees an error event.
                await _asyncTokenAssignmentRepository.DeleteAsync(tokenAssignment);
                throw new ArgumentException("Token not assigned to user in Azure");
            }

            OnTaskProgress.Invoke(this, new ProgressEventArgs
            {
                Finished = false,
                Message = "Removing Token from SafeID App"
            });

            // The user is identified to the SafeID service by Upn, together with the local TokenId
            // from the assignment.
            await _safeIdService.RemoveTokenFromAllAppsInSafeIdAppService(organisation, adUser.Upn, tokenAssignment.TokenId);

            OnTaskProgress.Invoke(this, new ProgressEventArgs
            {
                Finished = true,
                Message = "Token Removed from SafeID App Successfully"
            });
        }
        catch (Exception ex)
        {
            OnTaskProgress.Invoke(this, new ProgressEventArgs
            {
                Finished = true,
                Message = $"Error: {ex.Message}",
                Error = true
            });
        }
    }

    /// <summary>
    /// Loads the organisation's OTP token policy, the organisation and the identity source, then
    /// resolves the Okta user. It checks the install permission, verifies the token is among the
    /// user's Okta tokens, and pushes it to the SafeID app with an email recipient built from the
    /// request.
    /// </summary>
    public async Task InstallOktaTokenOnSafeIdApp(OktaTokenSafeIdAppTokenInstallRequest oktaTokenSafeIdAppTokenInstallRequest)
    {
        OnTaskProgress.Invoke(this, new ProgressEventArgs
        {
            Finished = false,
            Message = "Started SafeID Token Install Process"
        });

        try
        {
            var orgSpecification = new OtpTokenPolicyByOrgIdSpecification(oktaTokenSafeIdAppTokenInstallRequest.OrgId);

            // The policy found here is passed on to PushTokenToSafeIdAppService below.
            var otpTokenPolicy = await _asyncOtpTokenPolicyRepository.FirstAsync(orgSpecification);

            var organisation = await _asyncOrganisationRepository.GetByIdAsync(oktaTokenSafeIdAppTokenInstallRequest.OrgId);
            var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(oktaTokenSafeIdAppTokenInstallRequest.IdentitySourceId);
            // The identity source is cast to OktaIdentitySource. If the stored source is another
            // kind, the cast throws and the failure is reported through the catch.
            var oktaUser = await _oktaService.GetOktaUser((OktaIdentitySource)identitySource, oktaTokenSafeIdAppTokenInstallRequest.OktaUserId);

            if (oktaUser == null)
            {
                throw new ArgumentException("User not found in Okta");
            }

            var canUserInstallTokenFromSafeIdApp = await PermissionsHelper.CanUserOperateResource(oktaTokenSafeIdAppTokenInstallRequest.PermissionsClaimValue, oktaUser, "IAT");
            if (!canUserInstallTokenFromSafeIdApp)
            {
                throw new AuthorizationException("You are not authorized to create install SafeID App Tokens for this user");
            }

            OnTaskProgress.Invoke(this, new ProgressEventArgs
            {
                Finished = false,
                Message = "Getting Token"
            });


            // Matching on TokenId stops a token from being installed for a user who does not hold
            // it in Okta.
            var oktaUserTokens = await GetOktaUserTokens((OktaIdentitySource)identitySource, oktaTokenSafeIdAppTokenInstallRequest.OktaUserId);

            if (!oktaUserTokens.Any(x => x.TokenId == oktaTokenSafeIdAppTokenInstallRequest.TokenId))
            {
                throw new ArgumentException("Token not assigned to user in Okta");
            }

            OnTaskProgress.Invoke(this, new ProgressEventArgs
            {
                Finished = false,
                Message = "Token Found"
            });

            // The token is loaded with its product because the push below casts TokenProduct to
            // OathOtpTokenProduct.
            var token = await _oathTokenRepository.GetOathOtpTokenWithTokenProduct(oktaTokenSafeIdAppTokenInstallRequest.TokenId);

            OnTaskProgress.Invoke(this, new ProgressEventArgs
            {
                Finished = false,
                Message = "Installing Token on SafeID App"
            });

            // The recipient address is built from the request's Email and EmailName. The Okta
            // login, Okta user id and profile email are sent alongside, and the final argument is
            // passed as null.
            await _safeIdService.PushTokenToSafeIdAppService(token, (OathOtpTokenProduct)token.TokenProduct, organisation, new EmailAddress { Address = oktaTokenSafeIdAppTokenInstallRequest.Email, Name = oktaTokenSafeIdAppTokenInstallRequest.EmailName }, 
                otpTokenPolicy, oktaUser.Profile.Login, oktaTokenSafeIdAppTokenInstallRequest.OktaUserId, oktaUser.Profile.Email, null);

            OnTaskProgress.Invoke(this, new ProgressEventArgs
            {
                Finished = true,
                Message = "Token Installed on SafeID App Successfully"
            });

        }
        catch (Exception ex)
        {
            OnTaskProgress.Invoke(this, new ProgressEventArgs
            {
                Finished = true,
                Message = $"Error: {ex.Message}",
                Error = true
            });
        }
    }

    /// <summary>
    /// Follows the same lookup, permission and Okta assignment checks as the install path, but with
    /// the removal permission code. It then removes the token from all of the user's SafeID apps.
    /// </summary>
    public async Task RemoveOktaTokenFromSafeIdApp(OktaTokenSafeIdAppTokenRemovalRequest oktaTokenSafeIdAppTokenRemovalRequest)
    {
        OnTaskProgress.Invoke(this, new ProgressEventArgs
        {
            Finished = false,
            Message = "Started SafeID Token Install Process"
        });

        try
        {
            var orgSpecification = new OtpTokenPolicyByOrgIdSpecification(oktaTokenSafeIdAppTokenRemovalRequest.OrgId);

            await _asyncOtpTokenPolicyRepository.FirstAsync(orgSpecification);

            var organisation = await _asyncOrganisationRepository.GetByIdAsync(oktaTokenSafeIdAppTokenRemovalRequest.OrgId);
            var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(oktaTokenSafeIdAppTokenRemovalRequest.IdentitySourceId);
            // A null result means the Okta user was not found. It becomes an ArgumentException and
            // a finished error event.
            var oktaUser = await _oktaService.GetOktaUser((OktaIdentitySource)identitySource, oktaTokenSafeIdAppTokenRemovalRequest.OktaUserId);

            if (oktaUser == null)
            {
                throw new ArgumentException("User not found in Okta");
            }

            var canUserInstallTokenFromSafeIdApp = await PermissionsHelper.CanUserOperateResource(oktaTokenSafeIdAppTokenRemovalRequest.PermissionsClaimValue, oktaUser, "RAT");
            if (!canUserInstallTokenFromSafeIdApp)
            {
                throw new AuthorizationException("You are not authorized to remove SafeID Tokens from this users App");
            }

            OnTaskProgress.Invoke(this, new ProgressEventArgs
            {
                Finished = false,
                Message = "Getting Token"
            });

            var oktaUserTokens = await GetOktaUserTokens((OktaIdentitySource)identitySource, oktaTokenSafeIdAppTokenRemovalRequest.OktaUserId);

            // The token must be among those returned for this Okta user, matched by TokenId,
            // before anything is removed.
            if (!oktaUserTokens.Any(x => x.TokenId == oktaTokenSafeIdAppTokenRemovalRequest.TokenId))
            {
                throw new ArgumentException("Token not assigned to user in Okta");
            }

            OnTaskProgress.Invoke(this, new ProgressEventArgs
            {
                Finished = false,
                Message = "Token Found"
            });

            var token = await _oathTokenRepository.GetOathOtpTokenWithTokenProduct(oktaTokenSafeIdAppTokenRemovalRequest.TokenId);

            OnTaskProgress.Invoke(this, new ProgressEventArgs
            {
                Finished = false,
                Message = "Removing Token from SafeID App"
            });

            // Here the user is identified to the SafeID service by the Okta user's Id, whereas the
            // Azure path passes the Upn.
            await _safeIdService.RemoveTokenFromAllAppsInSafeIdAppService(organisation, oktaUser.Id, token.TokenId);

            OnTaskProgress.Invoke(this, new ProgressEventArgs
            {
                Finished = true,
                Message = "Token Removed from SafeID App Successfully"
            });

        }
        catch (Exception ex)
        {
            OnTaskProgress.Invoke(this, new ProgressEventArgs
            {
                Finished = true,
                Message = $"Error: {ex.Message}",
                Error = true
            });
        }
    }

    /// <summary>
    /// Returns the user's Salesforce tokens enriched with local assignment data, followed by
    /// local-only entries for RFID, device fingerprint and grid card tokens. Stale OATH assignments
    /// are deleted on the way. No progress events are raised, and exceptions reach the caller.
    /// </summary>
    public async Task<List<SalesForceToken>> GetSalesForceUserTokens(SalesForceIdentitySource salesForceIdentitySource, string salesForceUserId)
    {
        // A blank or whitespace id is rejected before any remote call or database query.
        if (string.IsNullOrWhiteSpace(salesForceUserId))
        {
            throw new ArgumentException("Sales Force User ID cannot be blank!");
        }

        var salesForceUserTokens = await _salesForceService.GetSalesForceTokensByUserId(salesForceIdentitySource, salesForceUserId);

        // The loop below reads each assignment's Token, so the specification must load the Token
        // with each assignment.
        IReadOnlyList<TokenAssignment> tokenAssignments =
            await _asyncTokenAssignmentRepository.ListAsync(
                new TokenAssignmentByIdentitySourceIdAndUserUuidWithTokenSpecification(salesForceIdentitySource.IdentitySourceId, salesForceUserId));

        foreach (var salesForceUserToken in salesForceUserTokens)
        {
            // Matches on ExternalTokenId. For example, if Salesforce returns tokens A and B and
            // the only local assignment has ExternalTokenId A, then A gets the local serial,
            // TokenId and assignment id, and B gets the serial "UNKNOWN".
            var matchingToken = tokenAssignments.FirstOrDefault(x => x.ExternalTokenId == salesForceUserToken.Id);
            if (matchingToken != null)
            {
                salesForceUserToken.SerialNumber = matchingToken.Token.SerialNumber;
                salesForceUserToken.TokenId = matchingToken.Token.TokenId;
                salesForceUserToken.TokenAssignmentId = matchingToken.TokenAssignmentId;
            }
            else
            {
                // Unmatched tokens keep whatever TokenId and TokenAssignmentId Salesforce
                // returned; only the serial is set.
                salesForceUserToken.SerialNumber = "UNKNOWN";
            }
        }

        // Only OATH OTP assignments are reconciled against Salesforce. Continuing the example, a
        // local OATH assignment with ExternalTokenId C, which Salesforce did not return, is
        // deleted. Assignments of other product types are never deleted here.
        foreach (var tokenAssignment in tokenAssignments.Where(x => x.TokenProductType == TokenProductType.OathOtpToken))
        {
            if (!salesForceUserTokens.Any(x => x.Id == tokenAssignment.ExternalTokenId))
            {
                try
                {
                    // A failed delete is logged and skipped, so the remaining deletes and the
                    // returned list are unaffected. The deleted records stay in tokenAssignments,
                    // but they are OATH entries and the appends below take no OATH entries.
                    await _asyncTokenAssignmentRepository.DeleteAsync(tokenAssignment);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "An error occured whilst deleting Token Assignment db record");
                }
            }
        }

        // RFID tokens are built purely from local data. PinSet is true only when the stored Pin is
        // non-blank.
        salesForceUserTokens.AddRange(tokenAssignments.Where(x => x.TokenProductType == TokenProductType.RfidToken).Select(x =>
            new SalesForceToken
            {
                TokenAssignmentId = x.TokenAssignmentId,
                TokenId = x.TokenId,
                SerialNumber = x.Token.SerialNumber,
                TokenProductType = TokenProductType.RfidToken,
                Activated = x.Activated,
                PinSet = !string.IsNullOrWhiteSpace(x.Pin)
            }));

        // Device fingerprint tokens are built the same way as the RFID entries.
        salesForceUserTokens.AddRange(tokenAssignments.Where(x => x.TokenProductType == TokenProductType.DeviceFingerprintToken).Select(x =>
            new SalesForceToken
            {
                TokenAssignmentId = x.TokenAssignmentId,
                TokenId = x.TokenId,
                SerialNumber = x.Token.SerialNumber,
                TokenProductType = TokenProductType.DeviceFingerprintToken,
                Activated = x.Activated,
                PinSet = !string.IsNullOrWhiteSpace(x.Pin)
            }));

        // Grid card tokens are built the same way. Assignments of any other product type appear in
        // the result only if Salesforce returned them.
        salesForceUserTokens.AddRange(tokenAssignments.Where(x => x.TokenProductType == TokenProductType.GridCardToken).Select(x =>
            new SalesForceToken
            {
                TokenAssignmentId = x.TokenAssignmentId,
                TokenId = x.TokenId,
                SerialNumber = x.Token.SerialNumber,
                TokenProductType = TokenProductType.GridCardToken,
                Activated = x.Activated,
                PinSet = !string.IsNullOrWhiteSpace(x.Pin)
            }));
        
        // The returned list is the one from the Salesforce service, updated in place and extended
        // with the local-only entries.
        return salesForceUserTokens;
    }

    /// <summary>
    /// Runs these steps in order: permission check, licence check, unassignment in Salesforce,
    /// deletion of the local assignment, an optional SafeID removal, an activity log entry and the
    /// final progress event. Any exception is logged as a failed unassignment and reported as an
    /// error event.
    /// </summary>
    public async Task UnassignTokenFromSalesForceUser(SalesForceTokenUnassignmentRequest salesForceTokenUnassignmentRequest)
    {
        OnTaskProgress.Invoke(this, new ProgressEventArgs
        {
            Finished = false,
            Message = "Started Unassignment Process"
        });

        try
        {
            var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(salesForceTokenUnassignmentRequest.IdentitySourceId);
            var salesForceUser = await _salesForceService.GetSalesForceUser((SalesForceIdentitySource)identitySource, salesForceTokenUnassignmentRequest.SalesForceUserId);

            var canUserUnAssignToken = await PermissionsHelper.CanUserOperateResource(salesForceTokenUnassignmentRequest.PermissionsClaimValue, salesForceUser, "USN");
            if (!canUserUnAssignToken)
            {
                throw new AuthorizationException("You are not authorized to unassign Tokens from this user");
            }

            OnTaskProgress.Invoke(this, new ProgressEventArgs
            {
                Finished = false,
                Message = "Token Unassigment in Sales Force Started"
            });

            // The licence type depends on ServiceType: AdminConsole checks RevokeAndAssignUser,
            // and every other service type checks SoftwareOathToken.
            var hasEnoughLicenses = await _licenseService.DoesOrganisationHaveEnoughLicenses(salesForceTokenUnassignmentRequest.OrgId, salesForceTokenUnassignmentRequest.ServiceType == ServiceType.AdminConsole
                ? LicenseType.RevokeAndAssignUser
                : LicenseType.SoftwareOathToken, false, false);

            if (!hasEnoughLicenses)
            {
                // A licence shortfall ends with Finished set but without Error, and before
                // Salesforce is touched. No activity log entry is written on this path.
                OnTaskProgress.Invoke(this, new ProgressEventArgs
                {
                    Finished = true,
                    Message = $"Your Organisation does not have enough licenses to complete this action"
                });
                return;
            }

            var result = await _salesForceService.UnassignSalesForceUserToken((SalesForceIdentitySource)identitySource, salesForceTokenUnassignmentRequest.SalesForceTokenId);

            if (result.Error)
            {
                // A failure reported by Salesforce becomes an exception carrying its message, so
                // it is logged through the catch and the local record is left in place.
                throw new ApplicationException(result.ErrorMessage);
            }

            // Finds the local assignment for this identity source, Salesforce user and Salesforce
            // token id, if one exists.
            var existingToken = await _asyncTokenAssignmentRepository.FirstOrDefaultAsync(new TokenAssignmentByIdentitySourceIdAndUserUuidAndExternalTokenIdSpecification(
                identitySource.IdentitySourceId, salesForceTokenUnassignmentRequest.SalesForceUserId, salesForceTokenUnassignmentRequest.SalesForceTokenId
            ));

            // These stay null when no local record exists. The SafeID step is then skipped, and
            // the success log records a null upn.
            int? tokenId = null;
            string? userUuid = null;
            string? upn = null;

            if (existingToken != null)
            {
                tokenId = existingToken.TokenId;
                userUuid = existingToken.IdentitySourceUserUuid;
                upn = salesForceUser?.Username;
                // The local record is deleted only after Salesforce has confirmed the
                // unassignment.
                await _asyncTokenAssignmentRepository.DeleteAsync(existingToken);
            }

            // Collects SafeID problems that are appended to the completion message. Each fragment
            // ends with the same "<br>" separator that follows the completion text.
            var safeIdTokenRemovalErrorMessage = "";
            // SafeID removal runs only when the request asks for it and a local assignment
            // supplied the TokenId.
            if (salesForceTokenUnassignmentRequest.RemoveTokenFromSafeIdApp && tokenId.HasValue)
            {
                // A second permission check with a different resource code. Failing it does not
                // undo the unassignment; it only adds a message.
                var isUserOwnerOfIdentitySource = await PermissionsHelper.CanUserOperateResource(salesForceTokenUnassignmentRequest.PermissionsClaimValue, salesForceUser, "RAT");

                if (isUserOwnerOfIdentitySource)
                {
                    try
                    {
                        if (tokenId != null)
                        {
                            var organisation = await _asyncOrganisationRepository.GetByIdAsync(salesForceTokenUnassignmentRequest.OrgId);
                            // The user is identified to the SafeID service by the
                            // IdentitySourceUserUuid stored on the deleted assignment.
                            await _safeIdService.RemoveTokenFromAllAppsInSafeIdAppService(organisation, userUuid, tokenId.Value);
                        }
                        else
                        {
                            safeIdTokenRemovalErrorMessage += "Cannot remove token from app service that is not in STS<br>";
                        }
                        

                    }
                    catch (Exception ex)
                    {
                        // SafeID errors are caught here rather than in the outer catch, so the
                        // unassignment is still logged as a success.
                        safeIdTokenRemovalErrorMessage += "An error occured whilst removing token from SafeID App Service. " + ex.Message + "<br>";
                    }
                }
                else
                {
                    safeIdTokenRemovalErrorMessage = "Unable to send SafeID Token QR Code as you do not have permission to do so for users from this User Directory<br>";
                }
            }

            // The success entry names the target by the Salesforce Username captured from the user
            // lookup.
            await _activityLogService.Log(salesForceTokenUnassignmentRequest.OrgId, salesForceTokenUnassignmentRequest.NameOfUserMakingRequest, upn,
                salesForceTokenUnassignmentRequest.IdentitySourceId, salesForceTokenUnassignmentRequest.ServiceType, $"Token {salesForceTokenUnassignmentRequest.SalesForceTokenId} unassigned from user {upn}",
                ErrorType.Success, ActivityType.UnassignToken);

            OnTaskProgress.Invoke(this, new ProgressEventArgs
            {
                Finished = true,
                Message = "Token Unassignment Complete<br>" + safeIdTokenRemovalErrorMessage
            });
        }
        catch (Exception ex)
        {
            // The failure entry uses the Salesforce user id from the request, because the username
            // may not have been captured. The error type is derived from the exception by
            // GetErrorTypeFromException.
            await _activityLogService.Log(salesForceTokenUnassignmentRequest.OrgId, salesForceTokenUnassignmentRequest.NameOfUserMakingRequest, salesForceTokenUnassignmentRequest.SalesForceUserId,
                salesForceTokenUnassignmentRequest.IdentitySourceId, salesForceTokenUnassignmentRequest.ServiceType, $"Token {salesForceTokenUnassignmentRequest.SalesForceTokenId} was not unassigned from user {salesForceTokenUnassignmentRequest.SalesForceUserId}. {ex.Message}",
                GetErrorTypeFromException(ex), ActivityType.UnassignToken);

            OnTaskProgress.Invoke(this, new ProgressEventArgs
            {
                Finished = true,
                Message = $"Error: {ex.Message}",
                Error = true
            });
        }
    }
}
