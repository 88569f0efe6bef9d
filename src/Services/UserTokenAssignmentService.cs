/*
 * Handles three operator and end-user actions on OATH OTP tokens: activating a token for an Azure
 * AD user, assigning a token to a local user, and removing that assignment. Each action looks up
 * the user and identity source, checks the caller's permission claim through PermissionsHelper
 * with an action code ("ACT", "ASN" or "USN"), locates the token, and then creates, reactivates or
 * deletes a TokenAssignment row keyed by token id, identity source id and user id string. Progress
 * goes to subscribers through the OnTaskProgress event. ActivateToken turns failures into an
 * activity-log entry plus a final error progress event, while assignment and unassignment throw
 * their failures to the caller.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.EventArguments;
using ApplicationCore.Exceptions;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;
using ApplicationCore.Enums;
using Microsoft.Extensions.Logging;

namespace ApplicationCore.Services
{
    public partial class UserTokenAssignmentService : IUserTokenAssignmentService
    {
        /// <summary>
        /// Dependencies are set once in the constructor and only read afterwards; the methods below
        /// reach persistence and external identity providers solely through these interfaces.
        /// </summary>
        private readonly IAsyncRepository<TokenProduct> _asyncTokenProductRepository;
        private readonly IUserTokenRepository _userTokenRepository;
        private readonly IAsyncRepository<IdentitySource> _asyncIdentitySourceRepository;
        private readonly IAzureADTokenService _azureADTokenService;
        private readonly IOathTokenRepository _oathTokenRepository;
        private readonly IAsyncRepository<Token> _asyncTokenRepository;
        private readonly IAzureADService _azureADService;
        private readonly IAsyncRepository<Organisation> _asyncOrganisationRepository;
        private readonly ILogger<UserTokenAssignmentService> _logger;
        private readonly ISafeIdService _safeIdService;
        private readonly IAsyncRepository<OtpTokenPolicy> _asyncOtpTokenPolicyRepository;
        private readonly IOathTokenOtpVerificationService _oathTokenOtpVerificationService;
        private readonly IOktaService _oktaService;
        private readonly ISalesForceService _salesForceService;
        private readonly IActivityLogService _activityLogService;
        private readonly IAsyncRepository<TokenAssignment> _asyncTokenAssignmentRepository;
        private readonly ITokenAssignmentRepository _tokenAssignmentRepository;
        private readonly IEmailService _emailService;
        private readonly IAsyncRepository<FidoTokenAssignmentPin> _asyncFidoTokenAssignmentPinRepository;
        private readonly IAzureUserAuthenticationMethodsService _azureUserAuthenticationMethodsService;
        private readonly IAsyncRepository<TokenCondition> _asyncTokenConditionRepository;
        private readonly IAsyncRepository<FidoTokenPolicy> _asyncFidoTokenPolicyRepository;
        private readonly IAsyncRepository<TokenBatch> _asyncTokenBatchRepository;
        private readonly IAzureAdV2TokenService _azureAdV2TokenService;
        private readonly ILicenseService _licenseService;
        private readonly IAsyncRepository<User> _asyncUserRepository;
        private readonly ITokenImportService _tokenImportService;
        private readonly ITokenPinService _tokenPinService;

        /// <summary>
        /// Starting with an empty handler means Invoke always has a delegate to call, so progress
        /// can be raised even when nothing has subscribed.
        /// </summary>
        public event EventHandler<ProgressEventArgs> OnTaskProgress = (a, b) => { };

        /// <summary>
        /// Stores every injected dependency without null checks, so a null argument only shows up
        /// as a NullReferenceException when a method first uses that dependency.
        /// </summary>
        public UserTokenAssignmentService(IUserTokenRepository userTokenRepository,
            IAsyncRepository<IdentitySource> asyncIdentitySourceRepository, IAzureADTokenService azureADTokenService,
            IOathTokenRepository oathTokenRepository, IAsyncRepository<Token> asyncTokenRepository,
            IAzureADService azureADService, IAsyncRepository<TokenProduct> asyncTokenProductRepository,
            IAsyncRepository<Organisation> asyncOrganisationRepository,
            ILogger<UserTokenAssignmentService> logger, ISafeIdService safeIdService,
            IAsyncRepository<OtpTokenPolicy> asyncOtpTokenPolicyRepository,
            IOathTokenOtpVerificationService oathTokenOtpVerificationService,
            IOktaService oktaService, ISalesForceService salesForceService, IActivityLogService activityLogService,
            IAsyncRepository<TokenAssignment> asyncTokenAssignmentRepository,
            ITokenAssignmentRepository tokenAssignmentRepository,
            IEmailService emailService, IAsyncRepository<FidoTokenAssignmentPin> asyncFidoTokenAssignmentPinRepository,
            IAzureUserAuthenticationMethodsService azureUserAuthenticationMethodsService,
            IAsyncRepository<TokenCondition> asyncTokenConditionRepository,
            IAsyncRepository<FidoTokenPolicy> asyncFidoTokenPolicyRepository,
            IAsyncRepository<TokenBatch> asyncTokenBatchRepository,
            IAzureAdV2TokenService azureAdV2TokenService, ILicenseService licenseService,
            IAsyncRepository<User> asyncUserRepository, ITokenImportService tokenImportService, ITokenPinService tokenPinService)
        {
            _userTokenRepository = userTokenRepository;
            _asyncIdentitySourceRepository = asyncIdentitySourceRepository;
            _azureADTokenService = azureADTokenService;
            _oathTokenRepository = oathTokenRepository;
            _asyncTokenRepository = asyncTokenRepository;
            _azureADService = azureADService;
            _asyncTokenProductRepository = asyncTokenProductRepository;
            _asyncOrganisationRepository = asyncOrganisationRepository;
            _logger = logger;
            _safeIdService = safeIdService;
            _asyncOtpTokenPolicyRepository = asyncOtpTokenPolicyRepository;
            _oathTokenOtpVerificationService = oathTokenOtpVerificationService;
            _oktaService = oktaService;
            _salesForceService = salesForceService;
            _activityLogService = activityLogService;
            _asyncTokenAssignmentRepository = asyncTokenAssignmentRepository;
            _tokenAssignmentRepository = tokenAssignmentRepository;
            _emailService = emailService;
            _asyncFidoTokenAssignmentPinRepository = asyncFidoTokenAssignmentPinRepository;
            _azureUserAuthenticationMethodsService = azureUserAuthenticationMethodsService;
            _asyncTokenConditionRepository = asyncTokenConditionRepository;
            _asyncFidoTokenPolicyRepository = asyncFidoTokenPolicyRepository;
            _asyncTokenBatchRepository = asyncTokenBatchRepository;
            _azureAdV2TokenService = azureAdV2TokenService;
            _licenseService = licenseService;
            _asyncUserRepository = asyncUserRepository;
            _tokenImportService = tokenImportService;
            _tokenPinService = tokenPinService;
        }

        /// <summary>
        /// Activates an OATH OTP Token for an end user
        /// </summary>
        /// <param name="tokenActivationRequest"></param>
        public async Task ActivateToken(TokenActivationRequest tokenActivationRequest)
        {
            // The start event is raised before any lookup, so subscribers get a start message even
            // when the first repository call fails and a later catch sends the error event.
            OnTaskProgress.Invoke(this, new ProgressEventArgs { Finished = false, Message = "Started Activation Process" });
            try
            {
                var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(tokenActivationRequest.IdentitySourceId);
                // The explicit cast requires the stored source to be an Azure AD one; a source of
                // any other type fails here with InvalidCastException, which the general catch at
                // the end reports as an unknown error.
                var adUser = await _azureADService.GetUserFromAzureAD((AzureAdIdentitySource)identitySource,
                    tokenActivationRequest.Identifier);

                // A missing Azure user becomes an ArgumentException, which the ArgumentException
                // catch logs as BadArgument and passes its message to subscribers.
                if (adUser == null)
                {
                    throw new ArgumentException("User not found in Azure");
                }

                // The caller must be allowed to act on this user before any licence check or token
                // lookup takes place.
                if (!(await PermissionsHelper.CanUserOperateResource(tokenActivationRequest.PermissionsClaimValue, adUser, "ACT")))
                {
                    throw new AuthorizationException("You are not authorized to activate this users tokens");
                }

                // Admin console requests are counted against AdminConsoleAuthenticator licences
                // and every other service type against SelfService; too few licences ends the
                // activation through the LicenseException catch.
                if (!await _licenseService.DoesOrganisationHaveEnoughLicenses(tokenActivationRequest.OrgId,
                    tokenActivationRequest.ServiceType == ServiceType.AdminConsole
                        ? LicenseType.AdminConsoleAuthenticator
                        : LicenseType.SelfService, false, false))
                {
                    throw new LicenseException();
                }

                // Stays null until an Azure activation succeeds; the assignment step reads it with
                // .Value and is only reached once it has been set.
                int? tokenId = null;

                if (identitySource is AzureAdIdentitySource azureAdIdentitySource)
                {
                    // The token is matched by org, serial number and manufacturer name; no match
                    // gives null here, and an InvalidOperationException from the lookup is
                    // reported by the first catch as a duplicate token.
                    var tokenSearch = new TokenWithTokenConditionSpecification(tokenActivationRequest.OrgId,
                        tokenActivationRequest.SerialNumber, tokenActivationRequest.ManufacturerName);
                    var token = await _asyncTokenRepository.SingleOrDefaultAsync(tokenSearch);

                    if (token != null)
                    {
                        // A second permission check covers the token itself, so the caller needs
                        // "ACT" rights on both the user and the token's store.
                        if (!(await PermissionsHelper.CanUserOperateResource(tokenActivationRequest.PermissionsClaimValue,
                                token, "ACT")))
                        {
                            throw new AuthorizationException(
                                "You are not authorized to activate Tokens from this Token Store");
                        }

                        // A token with no condition can be activated; only a condition whose
                        // CanBeAssigned is explicitly false blocks it, and the condition name is
                        // shown in the message.
                        if (token.TokenCondition != null && token.TokenCondition.CanBeAssigned == false)
                        {
                            throw new ArgumentException(
                                "This token cannot be activated as its current condition is set to " +
                                token.TokenCondition.Name);
                        }

                        // The token is loaded again as an OATH token with its product, which the
                        // OTP verification and both Azure activation paths need.
                        var oathToken = await _oathTokenRepository
                            .GetOathOtpTokenWithTokenProduct(token.TokenId);

                        var tokenBatch =
                            await
                                _asyncTokenBatchRepository.FirstOrDefaultAsync(
                                    new TokenBatchByTokenProductIdSAndSerialNumberSpecification(token.TokenProductId,
                                        long.Parse(token.SerialNumber)));

                        // Null drift means no resync was requested; the value is passed unchanged
                        // to whichever Azure service activates the token.
                        int? drift = null;

                        if (tokenActivationRequest.SyncRequired)
                        {
                            // Two consecutive OTP codes are checked together; Item1 reports
                            // whether they matched and Item2 carries the drift that the activation
                            // call then receives.
                            var syncResult = await _oathTokenOtpVerificationService.VerifyTwoOtpsAndResyncToken(
                                oathToken,
                                (OathOtpTokenProduct)oathToken.TokenProduct,
                                tokenActivationRequest.OtpCode1, tokenActivationRequest.OtpCode2);

                            if (!syncResult.Item1)
                            {
                                throw new ArgumentException("OTP values incorrect");
                            }

                            drift = syncResult.Item2;
                        }

                        AzureAdActivateTokenResult result;

                        // The older service takes the request identifier plus the requester and
                        // key vault ids, while the newer one is given the Azure object id of the
                        // user found earlier.
                        if (azureAdIdentitySource.UseNewApi == false)
                        {
                            // Relays the inner service's progress events to this service's own
                            // subscribers, so one activation reports every step through a single
                            // event.
                            _azureADTokenService.OnTaskProgress += (o, e) =>
                            {
                                OnTaskProgress.Invoke(this, e);
                            };
                            result = await _azureADTokenService.ActivateToken(
                                (AzureAdIdentitySource)identitySource, tokenActivationRequest.Identifier, oathToken,
                                tokenBatch,
                                drift, tokenActivationRequest.UserIdMakingRequest, tokenActivationRequest.AzureKeyVaultId);
                        }
                        else
                        {
                            _azureAdV2TokenService.OnTaskProgress += (o, e) =>
                            {
                                OnTaskProgress.Invoke(this, e);
                            };
                            result = await _azureAdV2TokenService.ActivateToken(
                                (AzureAdIdentitySource)identitySource, adUser.Id, oathToken,
                                tokenBatch,
                                drift);
                        }

                        // A non-blank Error becomes a plain Exception, which the general catch
                        // logs with the text while subscribers only see the generic failure
                        // message.
                        if (!String.IsNullOrWhiteSpace(result.Error))
                        {
                            throw new Exception(result.Error);
                        }

                        tokenId = oathToken.TokenId;
                    }
                    else
                    {
                        // An unknown serial and manufacturer pair is reported as a bad argument,
                        // not as a duplicate or unknown error.
                        throw new ArgumentException("Token not found in STS");
                    }
                }
                else
                {
                    throw new NotSupportedException("Identity source type not supported");
                }


                await Task.Delay(1500);

                // Success is logged before the assignment row is written, so the log entry stands
                // even when recording the assignment fails.
                await _activityLogService.Log(tokenActivationRequest.OrgId, tokenActivationRequest.NameOfUserMakingRequest, tokenActivationRequest.Identifier, tokenActivationRequest.IdentitySourceId,
                    tokenActivationRequest.ServiceType,
                    $"Token {tokenActivationRequest.SerialNumber} activated for user {tokenActivationRequest.Identifier}", ErrorType.Success,
                    ActivityType.ActivateToken);

                // Failures while recording the assignment are only written to the logger; the
                // token stays activated in Azure and the success progress event is still raised.
                try
                {
                    // The lookup key is token id, identity source id and the Azure user id, the
                    // same three values written into a new row below.
                    var tokenAssignment =
                        await
                            _asyncTokenAssignmentRepository.FirstOrDefaultAsync(
                                new TokenAssignmentByIdentitySourceIdAndUserUuidAndTokenIdSpecification(
                                    tokenId.Value, identitySource.IdentitySourceId, adUser.Id));

                    if (tokenAssignment == null)
                    {
                        // The UPN and display name are copied only when the identity source's
                        // flags allow storing them; otherwise they are saved as null.
                        await _asyncTokenAssignmentRepository.AddAsync(new TokenAssignment
                        {
                            IdentitySourceId = identitySource.IdentitySourceId,
                            IdentitySourceUserUuid = adUser.Id,
                            TokenId = tokenId.Value,
                            Activated = true,
                            OrgId = tokenActivationRequest.OrgId,
                            TokenProductType = TokenProductType.OathOtpToken,
                            AlternativeAssignmentProcess = false,
                            Upn = identitySource.StoreTokenAssignmentUpn ? adUser.Upn : null,
                            UserDisplayName = identitySource.StoreTokenAssignmentUserDisplayName
                                ? adUser.DisplayName
                                : null,
                        });
                    }
                    else
                    {
                        // An existing row for the same token and user is reactivated, not
                        // duplicated.
                        tokenAssignment.Activated = true;
                        await _asyncTokenAssignmentRepository.UpdateAsync(tokenAssignment);
                    }

                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Error occured whilst satting Token assignment to activated");
                }

                OnTaskProgress.Invoke(this, new ProgressEventArgs { Finished = true, Message = "Token activated successfully" });
            }

            catch (InvalidOperationException e)
            {
                // Any InvalidOperationException raised inside the main try, not only one from the
                // token lookup, is logged and reported as a duplicate token.
                await _activityLogService.Log(tokenActivationRequest.OrgId, tokenActivationRequest.NameOfUserMakingRequest, tokenActivationRequest.Identifier,
                    tokenActivationRequest.IdentitySourceId, tokenActivationRequest.ServiceType,
                    $"Token {tokenActivationRequest.SerialNumber} was not activated for user {tokenActivationRequest.Identifier}. More then one token found", ErrorType.DuplicateToken,
                    ActivityType.ActivateToken);

                OnTaskProgress.Invoke(this, new ProgressEventArgs { Finished = true, Message = "More then one token found", Error = true });
            }

            catch (ArgumentException ex)
            {
                // ArgumentException and its subclasses land here, and their message is passed to
                // subscribers unchanged.
                await _activityLogService.Log(tokenActivationRequest.OrgId, tokenActivationRequest.NameOfUserMakingRequest, tokenActivationRequest.Identifier,
                    tokenActivationRequest.IdentitySourceId, tokenActivationRequest.ServiceType,
                    $"Token {tokenActivationRequest.SerialNumber} was not activated for user {tokenActivationRequest.Identifier}. {ex.Message}", ErrorType.BadArgument, ActivityType.ActivateToken);

                OnTaskProgress.Invoke(this, new ProgressEventArgs { Finished = true, Message = ex.Message, Error = true });
            }

            catch (AuthorizationException ex)
            {
                await _activityLogService.Log(tokenActivationRequest.OrgId, tokenActivationRequest.NameOfUserMakingRequest, tokenActivationRequest.Identifier,
                    tokenActivationRequest.IdentitySourceId, tokenActivationRequest.ServiceType,
                    $"Token {tokenActivationRequest.SerialNumber} was not activated for user {tokenActivationRequest.Identifier}. {ex.Message}", ErrorType.UnauthorizedOperation,
                    ActivityType.ActivateToken);

                OnTaskProgress.Invoke(this, new ProgressEventArgs { Finished = true, Message = ex.Message, Error = true });
            }

            catch (LicenseException ex)
            {
                await _activityLogService.Log(tokenActivationRequest.OrgId, tokenActivationRequest.NameOfUserMakingRequest, tokenActivationRequest.Identifier,
                    tokenActivationRequest.IdentitySourceId, tokenActivationRequest.ServiceType,
                    $"Token {tokenActivationRequest.SerialNumber} was not activated for user {tokenActivationRequest.Identifier}. {ex.Message}", ErrorType.InsufficientLicensesError,
                    ActivityType.ActivateToken);

                OnTaskProgress.Invoke(this, new ProgressEventArgs { Finished = true, Message = ex.Message, Error = true });
            }

            catch (Exception ex)
            {
                // Anything not caught above is logged with its message but reported to subscribers
                // only as a generic failure, which keeps details such as Azure errors out of the
                // progress stream.
                await _activityLogService.Log(tokenActivationRequest.OrgId, tokenActivationRequest.NameOfUserMakingRequest, tokenActivationRequest.Identifier,
                    tokenActivationRequest.IdentitySourceId, tokenActivationRequest.ServiceType,
                    $"Token {tokenActivationRequest.SerialNumber} was not activated for user {tokenActivationRequest.Identifier}. {ex.Message}", ErrorType.UnknownErrorType,
                    ActivityType.ActivateToken);

                OnTaskProgress.Invoke(this, new ProgressEventArgs { Finished = true, Message = "An error occured during the activation process", Error = true });
            }
        }

        /// <summary>
        /// Assign an OATH OTP token to a user (All access admins)
        /// </summary>
        /// <param name="request"></param>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="ApplicationException"></exception>
        public async Task AssignTokenToUser(OperatorTokenAssignmentRequest request)
        {
            // Local users are assigned tokens under their org's local identity source, so without
            // one there is nothing to key the assignment to.
            var localIdentitySource =
                await _asyncIdentitySourceRepository.FirstOrDefaultAsync(
                    new LocalIdentitySourceByOrgIdSpecification(request.OrgId));

            if (localIdentitySource == null)
            {
                throw new ArgumentException("Local identity source does not exist");
            }

            var user = await _asyncUserRepository.GetByIdAsync(request.UserId);

            if (user == null)
            {
                throw new ArgumentException("User not found");
            }

            // The caller needs "ASN" rights on the user before any token lookup is attempted.
            if (!(await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, user, "ASN")))
            {
                throw new AuthorizationException("You are not authorized to assign Tokens to this user");
            }

            Token token;

            try
            {
                OnTaskProgress.Invoke(this,
                    new ProgressEventArgs
                    {
                        Finished = false,
                        Message = "Looking for Token",
                    });
                // An InvalidOperationException from any of these lookups is caught below and
                // rethrown as ApplicationException "Token not found!".
                switch (request.TokenIdentifierType)
                {
                    case TokenIdentifierType.TokenId:
                        // If TokenId is null, .Value throws InvalidOperationException, so a
                        // request of this type with no id also ends as "Token not found!".
                        token = await _asyncTokenRepository.SingleAsync(
                            new TokenWithTokenConditionSpecification(request.TokenId.Value));
                        break;
                    case TokenIdentifierType.SerialNumber:
                        // Serial numbers are only unique within an org and product, so both narrow
                        // the search along with the serial.
                        token =
                            await
                                _asyncTokenRepository.SingleAsync(
                                    new TokenWithTokenConditionSpecification(request.OrgId, request.SerialNumber,
                                        request.TokenProductId.Value));
                        break;
                    case TokenIdentifierType.AssetNumber:
                        // Asset numbers are looked up within the requesting org only.
                        token =
                            await _asyncTokenRepository
                                .SingleAsync(new TokenByOrgIdAndAssetNumberWithProductSpecification(request.OrgId,
                                    request.AssetNumber));
                        break;
                    default:
                        // An unsupported identifier type throws ArgumentException, which the catch
                        // below does not intercept, so it reaches the caller unchanged.
                        throw new ArgumentException("Unknown token identifier type");
                }

                // Whichever lookup found the token, its product must be an OATH one.
                var tokenProduct = await _asyncTokenProductRepository.GetByIdAsync(token.TokenProductId);
                // A missing product or a non-OATH product is rejected with ArgumentException,
                // which also passes through the catch untouched.
                if (tokenProduct == null || tokenProduct.TokenProductType != TokenProductType.OathOtpToken)
                {
                    throw new ArgumentException("Token found is not an OATH token");
                }

                if (!(await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, token, "ASN")))
                {
                    throw new AuthorizationException(
                        "You are not authorized to allocate Tokens from this Token Store");
                }


                // Tokens whose condition forbids assignment are refused with ApplicationException
                // naming the condition; a token with no condition passes.
                if (token.TokenCondition != null && token.TokenCondition.CanBeAssigned == false)
                {
                    throw new ApplicationException("This token cannot be assigned as its current condition is set to " +
                                                   token.TokenCondition.Name);
                }

                OnTaskProgress.Invoke(this,
                    new ProgressEventArgs
                    {
                        Finished = false,
                        Message = "Token found",
                    });
            }
            catch (InvalidOperationException)
            {
                throw new ApplicationException("Token not found!");
            }

            // The same store check is made again outside the try, so both checks must pass before
            // any OTP check or write happens.
            if (!(await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, token, "ASN")))
            {
                throw new AuthorizationException(
                    "You are not authorized to allocate Tokens from this Token Store");
            }

            // The OTP is optional; a null, empty or whitespace code skips verification and resync
            // entirely.
            if (!String.IsNullOrWhiteSpace(request.OtpCode))
            {
                var oathToken = await _oathTokenRepository
                    .GetOathOtpTokenWithTokenProduct(token.TokenId);

                // One code is verified and the token resynced against it; a false Item1 ends the
                // assignment before any row is written.
                var result = await
                    _oathTokenOtpVerificationService.VerifyOtpAndResyncToken(oathToken, ((OathOtpTokenProduct)oathToken.TokenProduct), request.OtpCode);

                if (!result.Item1)
                {
                    throw new ArgumentException("OTP Code incorrect");
                }
            }

            // An existing assignment of this token to the user is reused, so repeated calls do
            // not add duplicate rows.
            var existingAssignment =
                await _asyncTokenAssignmentRepository.FirstOrDefaultAsync(
                    new TokenAssignmentByIdentitySourceIdAndUserUuidAndTokenIdSpecification(token.TokenId,
                        localIdentitySource.IdentitySourceId, user.UserId.ToString()));

            // Reusing the existing row only sets it active again, leaving its other fields as they
            // are.
            if (existingAssignment != null)
            {
                existingAssignment.Activated = true;
                await _asyncTokenAssignmentRepository.UpdateAsync(existingAssignment);
            }
            else
            await _asyncTokenAssignmentRepository.AddAsync(new TokenAssignment()
            {
                TokenId = token.TokenId,
                IdentitySourceId = localIdentitySource.IdentitySourceId,
                IdentitySourceUserUuid = user.UserId.ToString(),
                Activated = true,
                OrgId = request.OrgId,
                TokenProductType = TokenProductType.OathOtpToken,
                AlternativeAssignmentProcess = false,
                Upn = null,
                UserDisplayName = null,
            });


            // Only a successful assignment reaches this final event; every failure above throws to
            // the caller without raising an error event.
            OnTaskProgress.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = true,
                    Message = "Token " + token.SerialNumber + " assigned to user " + user.UserName,
                });
        }


        /// <summary>
        /// Unassigns an OATH OTP token from a user (All access admins)
        /// </summary>
        /// <param name="request"></param>
        /// <exception cref="ArgumentException"></exception>
        public async Task UnassignTokenFromUser(OperatorTokenUnassignmentRequest request)
        {
            // The user is loaded first because the local identity source is found from the user's
            // own org, not from any org on the request.
            var user = await _asyncUserRepository.GetByIdAsync(request.UserId);

            if (user == null)
            {
                throw new ArgumentException("User not found");
            }

            var localIdentitySource =
                await _asyncIdentitySourceRepository.FirstOrDefaultAsync(
                    new LocalIdentitySourceByOrgIdSpecification(user.OrgId));

            if (localIdentitySource == null)
            {
                throw new ArgumentException("Local identity source does not exist");
            }

            // The caller needs "USN" rights on the user before the token or assignment is looked
            // up.
            if (!(await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, user, "USN")))
            {
                throw new AuthorizationException("You are not authorized to assign Tokens to this user");
            }

            var token = await _asyncTokenRepository.GetByIdAsync(request.TokenId);

            if (token == null)
            {
                throw new ArgumentException("Token not found");
            }

            // The lookup uses the same token id, identity source id and user id string that
            // AssignTokenToUser writes, so only assignments made for local users are found.
            var tokenAssignment =
                await _asyncTokenAssignmentRepository.FirstOrDefaultAsync(
                    new TokenAssignmentByIdentitySourceIdAndUserUuidAndTokenIdSpecification(token.TokenId,
                        localIdentitySource.IdentitySourceId, user.UserId.ToString()));

            // Unassigning a token that has no row for this user is an error, not a silent no-op.
            if (tokenAssignment == null)
            {
                throw new ArgumentException("Token not assigned to user!");
            }

            // The row is deleted, not marked inactive, so a later assignment of the same token
            // creates a new row.
            await _asyncTokenAssignmentRepository.DeleteAsync(tokenAssignment);

            // Only one Finished event is raised, after the delete; failures before it throw to the
            // caller without a progress event.
            OnTaskProgress.Invoke(this,
                new ProgressEventArgs
                {
                    Finished = true,
                    Message = "Token " + token.SerialNumber + " unassigned from user " + user.UserName,
                });
        }
    }
}
