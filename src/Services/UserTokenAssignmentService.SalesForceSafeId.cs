/*
 * Runs four operations for one Sales Force user's token, each following the same pipeline: load
 * the organisation's OTP token policy, the organisation and the identity source; fetch the user
 * from Sales Force; check a permission code; confirm the token appears in the user's Sales Force
 * token list; load the full OATH token with its product; then call _safeIdService. The four
 * operations are QR code generation, QR code email, installing the token in the app and removing
 * it from the app. None of them returns a result or throws to the caller; every stage and outcome
 * goes out through OnTaskProgress events, so subscribers must attach before the call.
 * GetSalesForceTokens is different: it returns a page of Sales Force tokens enriched with local
 * assignment data, and it lets exceptions propagate.
 */
#region

using System;
using System.Linq;
using System.Threading.Tasks;
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Entities.Email;
using ApplicationCore.EventArguments;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Specifications;

#endregion

namespace ApplicationCore.Services;

public partial class UserTokenAssignmentService : IUserTokenAssignmentService
{
    /// <summary>
    /// The generated image is delivered only through the final successful OnTaskProgress event, as
    /// a base64 string in TaskReport; the returned Task carries no value, so a caller awaiting it
    /// must read the result from its event handler.
    /// </summary>
    public async Task GenerateSalesForceSafeIdQrCode(SalesForceTokenSafeIdQrCodeRequest salesForceTokenSafeIdQrCodeRequest)
    {
        // This event is raised before the try block, so subscribers see the start even when the
        // very first lookup fails.
        OnTaskProgress?.Invoke(this,
            new ProgressEventArgs
            {
                Finished = false,
                Message = "Started SafeID QR Code Generation Process"
            }
        );
        // Any exception from here on is caught below and turned into one finished error event.
        // This includes failed lookups, invalid casts and the explicit ArgumentException and
        // AuthorizationException throws. Nothing reaches the caller.
        try
        {
            //Get tenancy policy
            var otpTokenPolicySpecification = new OtpTokenPolicyByOrgIdSpecification(salesForceTokenSafeIdQrCodeRequest.OrgId);
            // The policy is looked up by the request's OrgId and passed unchanged to the QR
            // generator at the end.
            var otpTokenPolicy = await _asyncOtpTokenPolicyRepository.FirstAsync(otpTokenPolicySpecification);

            //Get tenancy config
            var organisation = await _asyncOrganisationRepository.GetByIdAsync(salesForceTokenSafeIdQrCodeRequest
                .OrgId);

            // The identity source is cast to SalesForceIdentitySource in the next calls; if the
            // stored source is another subtype, the cast throws InvalidCastException and the catch
            // reports it as an error event.
            var identitySource =
                await _asyncIdentitySourceRepository.GetByIdAsync(salesForceTokenSafeIdQrCodeRequest.IdentitySourceId);

            //Get user from Sales Force
            var salesForceUser =
                await _salesForceService.GetSalesForceUser((SalesForceIdentitySource) identitySource,
                    salesForceTokenSafeIdQrCodeRequest.SalesForceUserId);

            // With no matching Sales Force user, the subscriber receives the message "Error: User
            // not found in Sales Force".
            if (salesForceUser == null)
                throw new ArgumentException("User not found in Sales Force");

            //Check user can create QR codes
            var canUserCreateSalesForceUserSafeIdQrCodes =
                await PermissionsHelper.CanUserOperateResource(salesForceTokenSafeIdQrCodeRequest.PermissionsClaimValue, salesForceUser,
                    "CQR");

            // The permission check runs against both the caller's claim value and the fetched
            // Sales Force user, so it can only happen after the user lookup has succeeded. Here
            // the permission code is "CQR".
            if (!canUserCreateSalesForceUserSafeIdQrCodes)
                throw new AuthorizationException(
                    "You are not authorized to create QR Codes for this user");


            OnTaskProgress?.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = false,
                    Message = "Getting Token"
                }
            );
            //Check if token found and assigned to user
            var salesForceUserTokens =
                await GetSalesForceUserTokens((SalesForceIdentitySource) identitySource,
                    salesForceTokenSafeIdQrCodeRequest.SalesForceUserId);

            // The check compares the requested TokenId with the TokenId of each token returned for
            // the user; an empty list fails it just like a non-matching one.
            if (!salesForceUserTokens.Any(x => x.TokenId == salesForceTokenSafeIdQrCodeRequest.TokenId))
            {
                // If the token isn't assigned to the user in Sales Force then remove the token assignment
                var tokenAssignment = await _asyncTokenAssignmentRepository.FirstOrDefaultAsync(
                    new TokenAssignmentByIdentitySourceIdAndUserUuidAndTokenIdSpecification(
                        salesForceTokenSafeIdQrCodeRequest.TokenId,
                        identitySource.IdentitySourceId,
                        salesForceTokenSafeIdQrCodeRequest.SalesForceUserId));
                if (tokenAssignment != null)
                    await _asyncTokenAssignmentRepository.DeleteAsync(tokenAssignment);

                // The throw happens whether or not a local record existed, so the cleanup never
                // lets generation continue.
                throw new ArgumentException("Token not assigned to user in Sales Force");
            }

            OnTaskProgress?.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = false,
                    Message = "Token Found"
                }
            );

            //Get full token object
            var oathOtpToken = await _oathTokenRepository.GetOathOtpTokenWithTokenProduct(salesForceTokenSafeIdQrCodeRequest
                .TokenId);

            OnTaskProgress?.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = false,
                    Message = "Generating SafeID QR Code"
                }
            );

            // This call is synchronous and returns the image as a base64 string. The Sales Force
            // username and user Id are passed alongside the organisation and policy.
            var qrCodeBase64String = _safeIdService.GetQrCodeImageBase64String(
                oathOtpToken,
                (OathOtpTokenProduct) oathOtpToken.TokenProduct,
                organisation,
                salesForceUser.Username,
                otpTokenPolicy,
                salesForceUser.Id);
            
            // Only this final event sets TaskReport; the earlier progress events carry messages
            // only.
            OnTaskProgress?.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = true,
                    Message = "SafeID QR Code Generated",
                    TaskReport = qrCodeBase64String
                }
            );
        }
        catch (Exception e)
        {
            // Failures end with Finished and Error both true. For example, a denied permission
            // produces "Error: You are not authorized to create QR Codes for this user".
            OnTaskProgress?.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = true,
                    Message = "Error: " + e.Message,
                    Error = true
                }
            );
        }
    }

    /// <summary>
    /// This runs the same lookups and "CQR" permission check as generation, but emails the QR code
    /// instead of returning it. The recipient comes from the request's Email and EmailName, not
    /// from the Sales Force user's record. On success no TaskReport is set.
    /// </summary>
    public async Task EmailSalesForceSafeIdQrCode(SalesForceTokenSafeIdQrCodeEmailRequest salesForceTokenSafeIdQrCodeEmailRequest)
    {
        OnTaskProgress?.Invoke(this,
            new ProgressEventArgs
            {
                Finished = false,
                Message = "Started SafeID QR Code Generation Process"
            }
        );
        try
        {
            //Get tenancy policy
            var otpTokenPolicySpecification =
                new OtpTokenPolicyByOrgIdSpecification(salesForceTokenSafeIdQrCodeEmailRequest.OrgId);
            // The policy is passed to SendQrCode below.
            var otpTokenPolicy = await _asyncOtpTokenPolicyRepository.FirstAsync(otpTokenPolicySpecification);

            //Get tenancy config
            var organisation = await _asyncOrganisationRepository.GetByIdAsync(salesForceTokenSafeIdQrCodeEmailRequest
                .OrgId);

            var identitySource =
                await _asyncIdentitySourceRepository.GetByIdAsync(
                    salesForceTokenSafeIdQrCodeEmailRequest.IdentitySourceId);

            //Get user from Sales Force
            var salesForceUser =
                await _salesForceService.GetSalesForceUser((SalesForceIdentitySource) identitySource,
                    salesForceTokenSafeIdQrCodeEmailRequest.SalesForceUserId);

            // A missing user ends the process here, before any permission check or token lookup.
            if (salesForceUser == null)
                throw new ArgumentException("User not found in Sales Force");

            var canUserCreateSalesForceUserSafeIdQrCodes =
                await PermissionsHelper.CanUserOperateResource(salesForceTokenSafeIdQrCodeEmailRequest.PermissionsClaimValue, salesForceUser,
                    "CQR");

            if (!canUserCreateSalesForceUserSafeIdQrCodes)
                throw new AuthorizationException(
                    "You are not authorized to create QR Codes for this user");


            OnTaskProgress?.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = false,
                    Message = "Getting Token"
                }
            );
            //Check if token found and assigned to user
            var salesForceUserTokens =
                await GetSalesForceUserTokens((SalesForceIdentitySource) identitySource,
                    salesForceTokenSafeIdQrCodeEmailRequest.SalesForceUserId);

            // Unlike generation, an unassigned token only fails here; no local assignment record
            // is deleted.
            if (!salesForceUserTokens.Any(x => x.TokenId == salesForceTokenSafeIdQrCodeEmailRequest.TokenId))
                throw new ArgumentException("Token not assigned to user in Sales Force");

            OnTaskProgress?.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = false,
                    Message = "Token Found"
                }
            );

            //Get full token object
            var oathOtpToken = await _oathTokenRepository.GetOathOtpTokenWithTokenProduct(salesForceTokenSafeIdQrCodeEmailRequest
                .TokenId);

            OnTaskProgress?.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = false,
                    Message = "Sending SafeID QR Code"
                }
            );

            // The argument order differs from GetQrCodeImageBase64String. The recipient
            // EmailAddress comes before the policy, and the username and user Id come last.
            await _safeIdService.SendQrCode(oathOtpToken,
                (OathOtpTokenProduct) oathOtpToken.TokenProduct,
                organisation,
                new EmailAddress
                {
                    Address = salesForceTokenSafeIdQrCodeEmailRequest.Email,
                    Name = salesForceTokenSafeIdQrCodeEmailRequest.EmailName
                },
                otpTokenPolicy,
                salesForceUser.Username,
                salesForceUser.Id
            );
            
            OnTaskProgress?.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = true,
                    Message = "SafeID QR Code sent"
                }
            );
        }
        catch (Exception e)
        {
            // As in the other operations, the error event is the only signal of failure, because
            // the returned Task completes normally.
            OnTaskProgress?.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = true,
                    Message = "Error: " + e.Message,
                    Error = true
                }
            );
        }
    }

    /// <summary>
    /// This pushes the token to the app for the Sales Force user after a "IAT" permission check. It
    /// follows the same lookup and assignment checks as the QR operations, and reports only through
    /// OnTaskProgress.
    /// </summary>
    public async Task InstallSalesForceTokenOnSafeIdApp(
        SalesForceTokenSafeIdAppTokenInstallRequest salesForceTokenSafeIdAppTokenInstallRequest)
    {
        OnTaskProgress?.Invoke(this,
            new ProgressEventArgs
            {
                Finished = false,
                Message = "Started SafeID Token Install Process"
            }
        );
        try
        {
            //Get tenancy policy
            var otpTokenPolicySpecification =
                new OtpTokenPolicyByOrgIdSpecification(salesForceTokenSafeIdAppTokenInstallRequest.OrgId);
            // The policy is passed to PushTokenToSafeIdAppService below.
            var otpTokenPolicy = await _asyncOtpTokenPolicyRepository.FirstAsync(otpTokenPolicySpecification);

            //Get tenancy config
            var organisation =
                await _asyncOrganisationRepository.GetByIdAsync(salesForceTokenSafeIdAppTokenInstallRequest.OrgId);

            var identitySource =
                await _asyncIdentitySourceRepository.GetByIdAsync(salesForceTokenSafeIdAppTokenInstallRequest
                    .IdentitySourceId);

            //Get user from Sales Force
            var salesForceUser =
                await _salesForceService.GetSalesForceUser((SalesForceIdentitySource) identitySource,
                    salesForceTokenSafeIdAppTokenInstallRequest.SalesForceUserId);

            if (salesForceUser == null)
                throw new ArgumentException("User not found in Sales Force");

            //Check user can install SafeID Apps for this user
            var canUserInstallSalesForceSafeIdAppTokens =
                await PermissionsHelper.CanUserOperateResource(salesForceTokenSafeIdAppTokenInstallRequest.PermissionsClaimValue, salesForceUser,
                    "IAT");

            // A denied "IAT" permission stops the process before the token list is fetched from
            // Sales Force.
            if (!canUserInstallSalesForceSafeIdAppTokens)
                throw new AuthorizationException(
                    "You are not authorized to create install SafeID App Tokens for this user");


            OnTaskProgress?.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = false,
                    Message = "Getting Token"
                }
            );
            //Check if token found and assigned to user
            var salesForceUserTokens =
                await GetSalesForceUserTokens((SalesForceIdentitySource) identitySource,
                    salesForceTokenSafeIdAppTokenInstallRequest.SalesForceUserId);

            // An unassigned token fails without touching local assignment records.
            if (!salesForceUserTokens.Any(x => x.TokenId == salesForceTokenSafeIdAppTokenInstallRequest.TokenId))
                throw new ArgumentException("Token not assigned to user in Sales Force");

            OnTaskProgress?.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = false,
                    Message = "Token Found"
                }
            );

            //Get full token object
            var oathOtpToken =
                await _oathTokenRepository.GetOathOtpTokenWithTokenProduct(salesForceTokenSafeIdAppTokenInstallRequest
                    .TokenId);

            OnTaskProgress?.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = false,
                    Message = "Installing Token on SafeID App"
                }
            );

            // Both the request's recipient address and the user's own Sales Force Email are
            // passed. The user identifier here is the request's SalesForceUserId, whereas the QR
            // methods pass salesForceUser.Id.
            await _safeIdService.PushTokenToSafeIdAppService(oathOtpToken,
                (OathOtpTokenProduct) oathOtpToken.TokenProduct,
                organisation,
                new EmailAddress
                {
                    Address = salesForceTokenSafeIdAppTokenInstallRequest.Email,
                    Name = salesForceTokenSafeIdAppTokenInstallRequest.EmailName
                },
                otpTokenPolicy,
                salesForceUser.Username,
                salesForceTokenSafeIdAppTokenInstallRequest.SalesForceUserId,
                salesForceUser.Email
            );
            
            // Success is reported only after the push call completes without throwing.
            OnTaskProgress?.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = true,
                    Message = "Token Installed on SafeID App Successfully"
                }
            );
        }
        catch (Exception e)
        {
            OnTaskProgress?.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = true,
                    Message = "Error: " + e.Message,
                    Error = true
                }
            );
        }
    }

    /// <summary>
    /// This removes the token from the user's apps after a "RAT" permission check and the same
    /// token-assignment check. It reports only through OnTaskProgress.
    /// </summary>
    public async Task RemoveSalesForceTokenFromSafeIdApp(
        SalesForceTokenSafeIdAppTokenRemovalRequest salesForceTokenSafeIdAppTokenRemovalRequest)
    {
        OnTaskProgress?.Invoke(this,
            new ProgressEventArgs
            {
                Finished = false,
                Message = "Started SafeID Token Install Process"
            }
        );
        try
        {
            //Get tenancy policy
            var otpTokenPolicySpecification =
                new OtpTokenPolicyByOrgIdSpecification(salesForceTokenSafeIdAppTokenRemovalRequest.OrgId);
            await _asyncOtpTokenPolicyRepository.FirstAsync(otpTokenPolicySpecification);

            //Get tenancy config
            var organisation =
                await _asyncOrganisationRepository.GetByIdAsync(salesForceTokenSafeIdAppTokenRemovalRequest.OrgId);

            var identitySource =
                await _asyncIdentitySourceRepository.GetByIdAsync(salesForceTokenSafeIdAppTokenRemovalRequest
                    .IdentitySourceId);

            //Get user from Sales Force
            var salesForceUser =
                await _salesForceService.GetSalesForceUser((SalesForceIdentitySource) identitySource,
                    salesForceTokenSafeIdAppTokenRemovalRequest.SalesForceUserId);

            if (salesForceUser == null)
                throw new ArgumentException("User not found in Sales Force");

            //Check user can remove tokens from a SafeID App for this user
            var canUserRemoveTokenFromSafeIdApp =
                await PermissionsHelper.CanUserOperateResource(salesForceTokenSafeIdAppTokenRemovalRequest.PermissionsClaimValue, salesForceUser,
                    "RAT");

            // A denied "RAT" permission stops the process before the Sales Force token list is
            // read.
            if (!canUserRemoveTokenFromSafeIdApp)
                throw new AuthorizationException(
                    "You are not authorized to remove SafeID Tokens from this users App");


            OnTaskProgress?.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = false,
                    Message = "Getting Token"
                }
            );
            //Check if token found and assigned to user
            var salesForceUserTokens =
                await GetSalesForceUserTokens((SalesForceIdentitySource) identitySource,
                    salesForceTokenSafeIdAppTokenRemovalRequest.SalesForceUserId);

            // The token must still be listed for the user in Sales Force before it can be removed
            // from the app.
            if (!salesForceUserTokens.Any(x => x.TokenId == salesForceTokenSafeIdAppTokenRemovalRequest.TokenId))
                throw new ArgumentException("Token not assigned to user in Sales Force");

            OnTaskProgress?.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = false,
                    Message = "Token Found"
                }
            );

            //Get full token object
            var oathOtpToken =
                await _oathTokenRepository.GetOathOtpTokenWithTokenProduct(salesForceTokenSafeIdAppTokenRemovalRequest
                    .TokenId);

            OnTaskProgress?.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = false,
                    Message = "Removing Token from SafeID App"
                }
            );

            // The removal is keyed by organisation, Sales Force user Id and token Id, and covers
            // every app of that user rather than a single one.
            await _safeIdService.RemoveTokenFromAllAppsInSafeIdAppService(organisation, salesForceUser.Id,
                oathOtpToken.TokenId);
            
            OnTaskProgress?.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = true,
                    Message = "Token Removed from SafeID App Successfully"
                }
            );
        }
        catch (Exception e)
        {
            // Removal failures are reported the same way as the other operations, with Finished
            // and Error both true.
            OnTaskProgress?.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = true,
                    Message = "Error: " + e.Message,
                    Error = true
                }
            );
        }
    }

    /// <summary>
    /// This fetches one page of tokens from Sales Force and fills in local details for each token
    /// that has a user. It returns the same list object, modified in place. There is no progress
    /// event and no catch, so any exception reaches the caller.
    /// </summary>
    public async Task<SalesForcePaginatedList<SalesForceToken>> GetSalesForceTokens(
        SalesForceIdentitySource salesForceIdentitySource, string query, int pageSize, int pageRequested)
    {
        // The query, pageSize and pageRequested values are passed straight to Sales Force, so
        // paging is decided there rather than locally.
        var salesForceTokensPaginatedList =
            await _salesForceService.GetSalesForceTokens(salesForceIdentitySource, query, pageSize,
                pageRequested);

        //Get tokens
        var tokenProducts = await _asyncTokenProductRepository.ListAllAsync();

        //Get token assignments
        foreach (var salesForceToken in salesForceTokensPaginatedList.SalesForceObjects.Where(x => x.User.Id != null))
        {
            // One repository query runs per token that has a user. The query is keyed by the
            // identity source, the token's UserId and the Sales Force token Id, and includes the
            // local Token so its serial number and product can be read.
            var tokenAssignment = await _asyncTokenAssignmentRepository.FirstOrDefaultAsync(
                new TokenAssignmentByIdentitySourceIdAndUserUuidAndExternalTokenIdWithTokenSpecification(
                    salesForceIdentitySource.IdentitySourceId,
                    salesForceToken.UserId,
                    salesForceToken.Id
                )
            );

            // Tokens with no local assignment keep the values Sales Force returned and get no
            // local serial number, product name or TokenId.
            if (tokenAssignment != null)
            {
                salesForceToken.TokenAssignmentId = tokenAssignment.TokenAssignmentId;
                salesForceToken.SerialNumber = tokenAssignment.Token.SerialNumber;
                // The product name is resolved from the list loaded once before the loop. Single
                // throws if no product, or more than one, has the assignment token's
                // TokenProductId, and that throw aborts the whole page.
                salesForceToken.TokenProductDisplayName = tokenProducts.Single(x =>
                    x.TokenProductId ==
                    tokenAssignment.Token.TokenProductId).DisplayName;
                salesForceToken.TokenId = tokenAssignment.Token.TokenId;
            }
        }

        // The returned page object is the one received from Sales Force, with the assigned tokens'
        // fields now set.
        return salesForceTokensPaginatedList;
    }
}
