/*
 * Assigns an OATH OTP token to a Salesforce user for an organisation and reports each stage
 * through the OnTaskProgress event rather than through a return value. The main method runs in a
 * fixed order: licence check, optional SafeID policy and email checks, identity source and token
 * lookup, token permission and condition checks, optional OTP verification, Salesforce user lookup
 * and permission check, assignment in Salesforce, a local assignment record, then optional SafeID
 * delivery by QR email or app push. Errors thrown in the main try are caught at the end, written
 * to the activity log with a type from GetErrorTypeFromException, and sent as a finished event
 * with Error set. A private helper builds an EmailAddress from a Salesforce user's email and
 * names.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Entities.Email;
using ApplicationCore.EventArguments;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Specifications;
using ApplicationCore.Enums;
using ApplicationCore.Results;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ApplicationCore.Services
{
    public partial class UserTokenAssignmentService : IUserTokenAssignmentService
    {
        /// <summary>
        /// OnTaskProgress is invoked directly, so it needs a subscriber; a null delegate would
        /// throw here, before the outer try, and that exception reaches the caller. Progress events
        /// go out with Finished false until one terminal event with Finished true.
        /// </summary>
        public async Task AssignTokenToSalesForceUser(SalesForceTokenAssignmentRequest salesForceTokenAssignmentRequest)
        {
            //Start the requested process
            OnTaskProgress.Invoke(this, new ProgressEventArgs
            {
                Finished = false,
                Message = "Started Assignment Process"
            });

            //Store token id for later use
            int? tokenId = null;

            // Exceptions thrown anywhere below, including the ArgumentException,
            // AuthorizationException and ApplicationException raised on purpose, land in the final
            // catch, so their messages are what the user sees after "Error: ".
            try
            {
                // Check Licenses
                var canAssignToken = await _licenseService.DoesOrganisationHaveEnoughLicenses(salesForceTokenAssignmentRequest.OrgId,
                    salesForceTokenAssignmentRequest.ServiceType == ServiceType.AdminConsole ? LicenseType.SALESFORCE_TOKEN : LicenseType.SSPR_SALESFORCE_TOKEN);
                // The licence type depends on ServiceType: AdminConsole checks SALESFORCE_TOKEN,
                // and any other value checks SSPR_SALESFORCE_TOKEN.
                if (!canAssignToken)
                {
                    OnTaskProgress.Invoke(this, new ProgressEventArgs
                    {
                        Finished = true,
                        Message = "Your Organisation does not have enough licenses to complete this action"
                    });
                    // This early exit ends the process with Finished true but without Error set
                    // and without an activity log entry, since it returns instead of throwing.
                    return;
                }

                /////////////////////////////
                //Perform any initial checks
                /////////////////////////////

                //check safe id settings requirements if needed
                OtpTokenPolicy otpTokenPolicy = null;
                // The policy is loaded only when a SafeID install is requested; the SafeID block
                // near the end is guarded by the same condition, so otpTokenPolicy is only read
                // there when this branch has run.
                if (salesForceTokenAssignmentRequest.SafeIdTokenInstallType != SafeIdTokenInstallType.None)
                {
                    //Get the Token Policy for this Organisation
                    var otpTokenPolicySpecification = new OtpTokenPolicyByOrgIdSpecification(salesForceTokenAssignmentRequest.OrgId);
                    // The QREncrypted flag from this policy decides both whether an email is
                    // required for an app-only install and whether a QR password is generated
                    // later.
                    otpTokenPolicy = await _asyncOtpTokenPolicyRepository.FirstAsync(otpTokenPolicySpecification);

                    //check the email and name is valid if needed
                    if (salesForceTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCodeAndSafeIdApp ||
                        salesForceTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCode ||
                        (salesForceTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.SafeIdApp && otpTokenPolicy.QREncrypted))
                    {
                        //fail with an exception if email or email name is not provided
                        if (string.IsNullOrWhiteSpace(salesForceTokenAssignmentRequest.Email) ||
                            string.IsNullOrWhiteSpace(salesForceTokenAssignmentRequest.EmailName))
                        {
                            // Email and name are needed for QrCode, QrCodeAndSafeIdApp, or
                            // SafeIdApp with an encrypted QR policy; for example SafeIdApp with
                            // QREncrypted false skips the check. Failing here happens before any
                            // token is looked up or assigned.
                            throw new ArgumentException("Email and/or name was not provided for SafeID Token Email!");
                        }
                    }
                }

                // The identity source is cast to SalesForceIdentitySource later; a source of
                // another type would fail at that cast and be reported through the outer catch.
                var identitySourceWithProfilesSpecification = new IdentitySourceWithTokenProfilesSpecification(salesForceTokenAssignmentRequest.IdentitySourceId);
                IdentitySource identitySource = await _asyncIdentitySourceRepository.SingleAsync(identitySourceWithProfilesSpecification);

                /////////////////////////////
                //Obtain relevant tokens
                /////////////////////////////

                //Look up the token
                try
                {

                    // Any InvalidOperationException raised in this inner block is turned into
                    // "Token not found!" by its catch, while other exception types pass through
                    // unchanged.
                    OnTaskProgress.Invoke(this, new ProgressEventArgs
                    {
                        Finished = false,
                        Message = "Looking for Token"
                    });

                    //Build specification
                    Token token = null;
                    // The request chooses how the token is identified; each case uses a different
                    // specification, and only the fields for the chosen case need to be set.
                    switch (salesForceTokenAssignmentRequest.TokenIdentifierType)
                    {
                        case TokenIdentifierType.TokenId:
                            // If TokenId has no value, .Value throws InvalidOperationException,
                            // which the inner catch reports as "Token not found!".
                            token = await _asyncTokenRepository.SingleAsync(new TokenWithTokenConditionSpecification(salesForceTokenAssignmentRequest.TokenId.Value));
                            break;
                        case TokenIdentifierType.SerialNumber:
                            // Lookup by serial number is scoped to the organisation and the token
                            // product, so TokenProductId must be set; a missing value is reported
                            // as "Token not found!" in the same way.
                            token = await _asyncTokenRepository.SingleAsync(new
                           TokenWithTokenConditionSpecification(salesForceTokenAssignmentRequest.OrgId, salesForceTokenAssignmentRequest.SerialNumber,
                                 salesForceTokenAssignmentRequest.TokenProductId.Value));
                            break;
                        case TokenIdentifierType.AssetNumber:
                            // Within this switch, only the asset number path checks the product
                            // type, rejecting any token whose product is not an OATH OTP token.
                            token = await _asyncTokenRepository.SingleAsync(new TokenByOrgIdAndAssetNumberWithProductSpecification(salesForceTokenAssignmentRequest.OrgId, salesForceTokenAssignmentRequest.AssetNumber));
                            if (token.TokenProduct.TokenProductType != TokenProductType.OathOtpToken)
                            {
                                throw new ArgumentException("Token found is not an OATH token");
                            }
                            break;
                        default:
                            // Identifier types not handled above fail here; an ArgumentException
                            // is not caught by the inner catch, so its message is shown as is.
                            throw new ArgumentException("Unknown token identifier type");
                    }

                    //Check authorization
                    if (!(await PermissionsHelper.CanUserOperateResource(salesForceTokenAssignmentRequest.PermissionsClaimValue, token, "ASN")))
                    {
                        // The caller's permission claim must grant "ASN" on the token itself; a
                        // second "ASN" check on the target user follows later.
                        throw new AuthorizationException("You are not authorized to allocate Tokens from this Token Store");
                    }

                    OnTaskProgress.Invoke(this, new ProgressEventArgs
                    {
                        Finished = false,
                        Message = "Token found"
                    });

                    //Check the token can be assigned
                    if (token.TokenCondition != null && !token.TokenCondition.CanBeAssigned)
                    {
                        // A token with no condition is treated as assignable; only a condition
                        // whose CanBeAssigned is false blocks it, and its Name goes into the
                        // message.
                        throw new ApplicationException("This token cannot be assigned as its current condition is set to " + token.TokenCondition.Name);
                    }

                    //Store token id for later use
                    tokenId = token.TokenId;
                }
                catch (System.InvalidOperationException)
                {
                    // This replaces the original exception, so the user sees only "Token not
                    // found!" and not the underlying message.
                    throw new ApplicationException("Token not found!");
                }

                OnTaskProgress.Invoke(this, new ProgressEventArgs
                {
                    Finished = false,
                    Message = "Looking up Token Details required for Salesforce import"
                });

                // tokenId always has a value here, because reaching this line requires the inner
                // block to finish, and its last step sets tokenId.
                var oathToken = await _oathTokenRepository.GetOathOtpTokenWithTokenProduct(tokenId.Value);

                //check an otp if required
                if (!string.IsNullOrWhiteSpace(salesForceTokenAssignmentRequest.OtpToVerify))
                {
                    // Verification runs only when OtpToVerify is not blank; Item1 of the result is
                    // taken as success, and the rest of the result is not used.
                    var otpVerificationResult = await _oathTokenOtpVerificationService.VerifyOtpAndResyncToken(oathToken, (OathOtpTokenProduct)oathToken.TokenProduct, salesForceTokenAssignmentRequest.OtpToVerify);

                    //stop process if verification failed
                    if (!otpVerificationResult.Item1)
                    {
                        throw new ApplicationException("OTP code incorrect!");
                    }
                }

                /////////////////////////////
                //Perform Request
                /////////////////////////////

                var organisation = await _asyncOrganisationRepository.GetByIdAsync(salesForceTokenAssignmentRequest.OrgId);

                //get the user we want to assign a token too
                var salesForceUser = await _salesForceService.GetSalesForceUser((SalesForceIdentitySource)identitySource, salesForceTokenAssignmentRequest.SalesForceUserId);

                //Check authorization
                if (!(await PermissionsHelper.CanUserOperateResource(salesForceTokenAssignmentRequest.PermissionsClaimValue, salesForceUser, "ASN")))
                {
                    // Assigning needs "ASN" on the Salesforce user as well as on the token, so a
                    // caller allowed to use the token can still be refused for this user.
                    throw new AuthorizationException("You are not authorized to assign Tokens to this user");
                }

                // From here the change is made in Salesforce, so failures after this point may
                // leave the token assigned there.
                OnTaskProgress.Invoke(this, new ProgressEventArgs
                {
                    Finished = false,
                    Message = "Starting Token assignment to Salesforce"
                });

                //Assign the token to the Salesforce account
                var salesForceTokenAssignmentResult = await _salesForceService.AssignToken((SalesForceIdentitySource)identitySource, salesForceTokenAssignmentRequest.SalesForceUserId, oathToken);

                //Check result
                if (salesForceTokenAssignmentResult.Error)
                {
                    // A failed Salesforce result is turned into an exception carrying the
                    // service's ErrorMessage, which the outer catch logs and reports.
                    throw new ApplicationException(salesForceTokenAssignmentResult.ErrorMessage);
                }

                // The assignment in Salesforce is complete at this point; the steps below only
                // record it and deliver the token to the user.
                OnTaskProgress.Invoke(this, new ProgressEventArgs
                {
                    Finished = false,
                    Message = "Token assignment to Sales Force complete"
                });

                // Saving the record is best effort: a failure is logged and the process carries
                // on, so the user still sees success while no local TokenAssignment row exists.
                // ExternalTokenId holds the token id returned by Salesforce.
                try
                {
                    //If successful - save a record of this in the db
                    await _asyncTokenAssignmentRepository.AddAsync(new TokenAssignment
                    {
                        ExternalTokenId = salesForceTokenAssignmentResult.SalesForceTokenId,
                        IdentitySourceId = identitySource.IdentitySourceId,
                        IdentitySourceUserUuid = salesForceTokenAssignmentRequest.SalesForceUserId,
                        TokenId = oathToken.TokenId,
                        Activated = true,
                        OrgId = identitySource.OrgId,
                        TokenProductType = TokenProductType.OathOtpToken,
                        AlternativeAssignmentProcess = false,
                    });
                }
                catch (Exception e)
                {
                    //we want the process to carry on even if the detailed saving of token assignment fails
                    _logger.LogError(e, "An error occured whilst saving Token Assignment to db");
                }

                //Deal with safe id token installation
                var safeIdTokenInstallErrorMessage = "";
                // SafeID delivery problems are not thrown; they are gathered in
                // safeIdTokenInstallErrorMessage and appended to the success message, each ending
                // in "<br>".
                if (salesForceTokenAssignmentRequest.SafeIdTokenInstallType != SafeIdTokenInstallType.None)
                {
                    //we will need to rely on the otp policy several times for this process
                    //generate a password if we are using one
                    string password = null;
                    // A password is generated only for an encrypted QR policy; otherwise null is
                    // passed to both the QR email and the app push.
                    if (otpTokenPolicy.QREncrypted)
                    {
                        // Length and complexity come from the organisation's token policy, and the
                        // same password is used by both delivery routes when both run.
                        password = _safeIdService.GenerateRandomPassword(
                            otpTokenPolicy.QRPassLength, otpTokenPolicy.QRPassComplexity);
                    }

                    //send the QR code if we are using that
                    if (salesForceTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCode ||
                        salesForceTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCodeAndSafeIdApp)
                    {
                        //Check authorization
                        if ((await PermissionsHelper.CanUserOperateResource(salesForceTokenAssignmentRequest.PermissionsClaimValue, salesForceUser, "CQR")))
                        {
                            // Sending the QR email needs the "CQR" permission on the user; without
                            // it a notice is recorded and the app push below can still run.
                            try
                            {
                                //send the QR code via email
                                await _safeIdService.SendQrCode(oathToken, (OathOtpTokenProduct)oathToken.TokenProduct, organisation,
                                    new EmailAddress
                                    {
                                        Address = salesForceTokenAssignmentRequest.Email,
                                        Name = salesForceTokenAssignmentRequest.EmailName
                                    }, otpTokenPolicy,
                                    salesForceUser.Username, salesForceUser.Id, password);

                            }
                            catch (Exception e)
                            {
                                // This is the first message that can be set, so it uses plain
                                // assignment; the app-push messages below use += so both failures
                                // can appear together.
                                safeIdTokenInstallErrorMessage =
                                    "Error occured whilst trying to Send SafeID QR code email. " + e.Message + "<br>";
                            }
                        }
                        else
                        {
                            // A missing "CQR" permission does not fail the assignment; it only
                            // adds this notice to the final message.
                            safeIdTokenInstallErrorMessage =
                                "Unable to send SafeID Token QR Code as you do not have permission to do so for users from this User Directory<br>";
                        }
                    }

                    //if using the safeid app we need to push a copy there
                    if (salesForceTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.SafeIdApp ||
                        salesForceTokenAssignmentRequest.SafeIdTokenInstallType == SafeIdTokenInstallType.QrCodeAndSafeIdApp)
                    {
                        //Check authorization
                        if ((await PermissionsHelper.CanUserOperateResource(salesForceTokenAssignmentRequest.PermissionsClaimValue, salesForceUser, "IAT")))
                        {

                            // Pushing to the SafeID app needs the "IAT" permission and also passes
                            // the user's own Salesforce email alongside the request's email.
                            try
                            {
                                //push the token to the safeid app
                                await _safeIdService.PushTokenToSafeIdAppService(oathToken, (OathOtpTokenProduct)oathToken.TokenProduct, organisation,
                                                          new EmailAddress { Address = salesForceTokenAssignmentRequest.Email, Name = salesForceTokenAssignmentRequest.EmailName }, otpTokenPolicy,
                                                          salesForceUser.Username, salesForceUser.Id, salesForceUser.Email, password);
                            }
                            catch (Exception e)
                            {
                                // Appending keeps any QR email error, so with QrCodeAndSafeIdApp
                                // both errors are shown one after the other.
                                safeIdTokenInstallErrorMessage +=
                                    "Error occured whilst trying to Send SafeID Token to SafeID App Service. " + e.Message + "<br>";
                            }
                        }
                        else
                        {
                            // As with the QR route, a missing permission becomes a notice in the
                            // success message rather than an error.
                            safeIdTokenInstallErrorMessage +=
                                "Unable to send SafeID Token to the SafeID App service as you do not have permission to do so for users from this User Directory<br>";
                        }
                    }
                }

                //Log success
                await _activityLogService.Log(salesForceTokenAssignmentRequest.OrgId, salesForceTokenAssignmentRequest.NameOfUserMakingRequest, salesForceUser.Username,
                               salesForceTokenAssignmentRequest.IdentitySourceId, salesForceTokenAssignmentRequest.ServiceType,
                               "Token " + salesForceTokenAssignmentRequest.SerialNumber + " assigned to user " + salesForceUser.Username, ErrorType.Success,
                               ActivityType.AssignToken);

                //Finished
                OnTaskProgress.Invoke(this, new ProgressEventArgs
                {
                    Finished = true,
                    Message = $"Token {oathToken.SerialNumber} has been successfully assigned to user {salesForceUser.Username}<br>"
                            + safeIdTokenInstallErrorMessage
                });
            }

            catch (Exception ex)
            {
                //Log Error
                await _activityLogService.Log(salesForceTokenAssignmentRequest.OrgId, salesForceTokenAssignmentRequest.NameOfUserMakingRequest, salesForceTokenAssignmentRequest.SalesForceUserId,
                                  salesForceTokenAssignmentRequest.IdentitySourceId, salesForceTokenAssignmentRequest.ServiceType,
                                  $"Token {salesForceTokenAssignmentRequest.SerialNumber} was not assigned to user {salesForceTokenAssignmentRequest.SalesForceUserId}. {ex.Message}",
                                  GetErrorTypeFromException(ex),
                                  ActivityType.AssignToken);

                //Finished
                OnTaskProgress.Invoke(this, new ProgressEventArgs
                {
                    Finished = true,
                    Message = "Error: " + ex.Message,
                    Error = true
                });
            }
        }

        /// <summary>
        /// Builds an EmailAddress from a Salesforce user, requiring an email and deriving a display
        /// name from the first and last names.
        /// </summary>
        private EmailAddress GetEmailAddressFromSalesForceUser(SalesForceUser salesForceUser)
        {
            // The object is created before validation, but it is only returned once an email has
            // been found.
            EmailAddress email = new EmailAddress();
            // A null, empty or whitespace email throws, so callers never get an address without
            // one.
            if (string.IsNullOrWhiteSpace(salesForceUser.Email))
            {
                throw new ArgumentException("No email address found for Sales Force User");
            }
            email.Address = salesForceUser.Email;

            //work out the name, we want first and last names, use just first if first and last not available
            if (salesForceUser.FirstName != null)
            {
                // Worked examples: FirstName "Ann" and LastName "Lee" give "Ann Lee"; a blank
                // LastName gives "Ann". Only a null FirstName is replaced, so an empty FirstName
                // with LastName "Lee" gives " Lee".
                email.Name = salesForceUser.FirstName + (string.IsNullOrWhiteSpace(salesForceUser.LastName) ? "" : " " + salesForceUser.LastName);
            }
            else
            {
                // A null FirstName gets this fixed text even when LastName is present, since
                // LastName is only read in the branch above.
                email.Name = "UKNOWN NAME";
            }
            // The result always has an Address; Name is either built from the names or the fixed
            // placeholder.
            return email;
        }
    }
}
