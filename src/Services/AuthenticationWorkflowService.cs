/*
 * Runs a multi-step sign-in and manages the stored workflows that define it. StartSession finds
 * the user, checks the MFA licence and asks conditional access what to do; when MFA is required,
 * it caches a SessionData under its SessionId for 20 minutes and returns a prompt for step 1. The
 * two ChangeCurrentStep methods reload that cached session by id, adjust the current step's method
 * or authenticator, cache it again and return a fresh prompt. GetSessionDataForCompletedWorkflow
 * reads the same cache entry, but only once CurrentStep has moved past the last step. The create,
 * update and delete methods check permissions and validate step ordering before writing
 * AuthenticationWorkflow records through the repository.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;
using Microsoft.Extensions.Caching.Memory;

namespace ApplicationCore.Services;

public partial class AuthenticationWorkflowService : IAuthenticationWorkflowService
{
    /// <summary>
    /// The constructor stores each injected dependency here once; the methods below only read these
    /// fields.
    /// </summary>
    private readonly IMemoryCache _memoryCache;
    private readonly IUserLookupService _userLookupService;
    private readonly IOathTokenRepository _oathTokenRepository;
    private readonly IOathTokenOtpVerificationService _oathTokenOtpVerificationService;
    private readonly IConditionalAccessService _conditionalAccessService;
    private readonly IAsyncRepository<AuthenticationWorkflow> _asyncAuthenticationWorkflowRepository;
    private readonly ILicenseService _licenseService;
    private readonly IActivityLogService _activityLogService;
    private readonly IPushAuthenticationService _pushAuthenticationService;
    private readonly IUserAuthenticationService _userAuthenticationService;
    private readonly IRfidTokenRepository _rfidTokenRepository;
    private readonly IAsyncRepository<Policy> _asyncPolicyRepository;
    private readonly IAsyncRepository<TokenAssignment> _asyncTokenAssignmentRepository;
    private readonly IUserTokenAssignmentService _userTokenAssignmentService;
    private readonly IAsyncRepository<RfidTokenPolicy> _asyncRfidTokenPolicyRepository;
    private readonly IAsyncRepository<PinPolicy> _asyncPinPolicyRepository;
    private readonly ITokenActivationService _tokenActivationService;
    private readonly ITokenPinService _tokenPinService;
    private readonly IAsyncRepository<SystemKeyPair> _asyncSystemKeyPairRepository;
    private readonly IDeviceFingerprintTokenRepository _deviceFingerprintTokenRepository;
    private readonly ITokenAuthorisationService _tokenAuthorisationService;
    private readonly IAsyncRepository<Token> _asyncTokenRepository;
    private readonly IAsyncRepository<DeviceFingerprintTokenPolicy> _asyncDeviceFingerprintTokenPolicyRepository;
    private readonly IAzureAuthenticationService _azureAuthenticationService;
    private readonly IAsyncRepository<AzureAdIdentitySource> _asyncAzureAdIdentitySourceRepository;
    private readonly IGridCardTokenRepository _gridCardTokenRepository;
    private readonly IAsyncRepository<GridCardTokenPolicy> _asyncGridCardTokenPolicyRepository;

    /// <summary>
    /// Only assigns fields and checks none of them for null, so a missing registration shows up as
    /// a NullReferenceException at first use, not at construction.
    /// </summary>
    public AuthenticationWorkflowService(IMemoryCache memoryCache, IUserLookupService userLookupService,
        IOathTokenRepository oathTokenRepository, IOathTokenOtpVerificationService oathTokenOtpVerificationService,
        IConditionalAccessService conditionalAccessService, IAsyncRepository<AuthenticationWorkflow> asyncAuthenticationWorkflowRepository,
        ILicenseService licenseService, IActivityLogService activityLogService, IPushAuthenticationService pushAuthenticationService,
        IUserAuthenticationService userAuthenticationService, IRfidTokenRepository rfidTokenRepository, 
        IAsyncRepository<Policy> asyncPolicyRepository, IAsyncRepository<TokenAssignment> asyncTokenAssignmentRepository,
        IUserTokenAssignmentService userTokenAssignmentService, IAsyncRepository<RfidTokenPolicy> asyncRfidTokenPolicyRepository,
        IAsyncRepository<PinPolicy> asyncPinPolicyRepository, ITokenActivationService tokenActivationService,
        ITokenPinService tokenPinService, IAsyncRepository<SystemKeyPair> asyncSystemKeyPairRepository,
        IDeviceFingerprintTokenRepository deviceFingerprintTokenRepository, ITokenAuthorisationService tokenAuthorisationService,
        IAsyncRepository<Token> asyncTokenRepository, IAsyncRepository<DeviceFingerprintTokenPolicy> asyncDeviceFingerprintTokenPolicyRepository,
        IAzureAuthenticationService azureAuthenticationService, IAsyncRepository<AzureAdIdentitySource> asyncAzureAdIdentitySourceRepository,
        IGridCardTokenRepository gridCardTokenRepository, IAsyncRepository<GridCardTokenPolicy> asyncGridCardTokenPolicyRepository)
    {
        _memoryCache = memoryCache;
        _userLookupService = userLookupService;
        _oathTokenRepository = oathTokenRepository;
        _oathTokenOtpVerificationService = oathTokenOtpVerificationService;
        _conditionalAccessService = conditionalAccessService;
        _asyncAuthenticationWorkflowRepository = asyncAuthenticationWorkflowRepository;
        _licenseService = licenseService;
        _activityLogService = activityLogService;
        _pushAuthenticationService = pushAuthenticationService;
        _userAuthenticationService = userAuthenticationService;
        _rfidTokenRepository = rfidTokenRepository;
        _asyncPolicyRepository = asyncPolicyRepository;
        _asyncTokenAssignmentRepository = asyncTokenAssignmentRepository;
        _userTokenAssignmentService = userTokenAssignmentService;
        _asyncRfidTokenPolicyRepository = asyncRfidTokenPolicyRepository;
        _asyncPinPolicyRepository = asyncPinPolicyRepository;
        _tokenActivationService = tokenActivationService;
        _tokenPinService = tokenPinService;
        _asyncSystemKeyPairRepository = asyncSystemKeyPairRepository;
        _deviceFingerprintTokenRepository = deviceFingerprintTokenRepository;
        _tokenAuthorisationService = tokenAuthorisationService;
        _asyncTokenRepository = asyncTokenRepository;
        _asyncDeviceFingerprintTokenPolicyRepository = asyncDeviceFingerprintTokenPolicyRepository;
        _azureAuthenticationService = azureAuthenticationService;
        _asyncAzureAdIdentitySourceRepository = asyncAzureAdIdentitySourceRepository;
        _gridCardTokenRepository = gridCardTokenRepository;
        _asyncGridCardTokenPolicyRepository = asyncGridCardTokenPolicyRepository;
    }

    /// <summary>
    /// Returns exactly one instruction: deny (unknown user, no licence, no workflow, blocked or
    /// unknown assessment), grant (MFA not required) or a prompt for the first step. Every branch
    /// except the prompt writes a SignIn activity log entry first.
    /// </summary>
    public async Task<AgentInstruction> StartSession(StartSessionRequest request)
    {
        AuthenticationUser? user;
        // The service provider type decides which lookup runs and which request fields identify
        // the user: Eam uses application, org, identity source and user identifier; AdminConsole
        // uses only the identity source identifier; any other type uses application, username and
        // provider attributes.
        switch (request.ServiceProviderType)
        {
            case ServiceProviderType.Eam:
                user = await _userLookupService.EamUserLookup(request.ApplicationId, request.OrgId,
                    request.IdentitySourceIdentifier, request.UserIdentifier);
                break;
            case ServiceProviderType.AdminConsole:
                user = await _userLookupService.AdminConsoleUserLookup(request.IdentitySourceIdentifier);
                break;
            default:
                user = await _userLookupService.UserLookup(request.ApplicationId, request.Username,
                    request.ServiceProviderAttributes);
                break;
        }

        // No user found ends the sign-in. The log uses the placeholder "NOT FOUND" and identity
        // source 0 because there is no user to read them from. The message quotes request.Username
        // even when the lookup matched on another identifier.
        if (user == null)
        {
            await _activityLogService.Log(request.OrgId, "NOT FOUND", request.ApplicationName, 0,
                request.ServiceType, "User not found with the username " + request.Username,
                ErrorType.AuthenticationFailure,
                ActivityType.SignIn);
            return new AgentDenyAccessInstruction(request.ServiceProviderType,
                "User not found with the username " + request.Username);
        }

        // The || short-circuits, so AdminConsole sign-ins skip the licence query entirely, and
        // every other provider type needs a valid MFA licence for the user's org, identity source
        // and Uuid.
        bool licenseApproved = request.ServiceProviderType == ServiceProviderType.AdminConsole ||
                               await _licenseService.DoesUserHaveAValidMfaLicense(user.OrgId,
                                   user.IdentitySourceId, user.Uuid);
        if (!licenseApproved)
        {
            await _activityLogService.Log(request.OrgId, user.DisplayName + " (" + user.Upn + ")",
                request.ApplicationName, user.IdentitySourceId, request.ServiceType,
                "User does not have an MFA License", ErrorType.InsufficientLicensesError, ActivityType.SignIn);
            return new AgentDenyAccessInstruction(request.ServiceProviderType, "User does not have an MFA License");
        }

        ConditionalAccessResult? conditionalAccessResult = await _conditionalAccessService.ProcessAccessRequest(
            new ConditionalAccessRequest()
                { ApplicationId = request.ApplicationId, AuthenticationUser = user });
        // Each assessment maps to one outcome; any value not listed falls to default and is
        // denied.
        switch (conditionalAccessResult.Assessment)
        {
            case ConditionalAccessPolicyAssessment.MfaRequired:
                // MFA is required but the policy has no workflow, so the user cannot be prompted;
                // access is denied, not granted.
                if (conditionalAccessResult.AuthenticationWorkflow == null)
                {
                    await _activityLogService.Log(request.OrgId,
                        user.DisplayName + " (" + user.Upn + ")", request.ApplicationName, user.IdentitySourceId,
                        request.ServiceType,
                        "Conditional Access Policy " + conditionalAccessResult.ConditionalAccessPolicyName +
                        " - MFA required but Workflow has not been set. Access Denied", ErrorType.UnknownErrorType,
                        ActivityType.SignIn);
                    return new AgentDenyAccessInstruction(request.ServiceProviderType, "Workflow not found");
                }

                var firstStep =
                    conditionalAccessResult.AuthenticationWorkflow.AuthenticationWorkflowSteps.First(x =>
                        x.StepOrder == 1);
                // stepIndex is the 0-based list position, and the session and prompt store it plus
                // 1. The cached session therefore starts with CurrentStep 1, and the other methods
                // turn that back into an index with CurrentStep - 1.
                int stepIndex = 0;
                var sessionData = CreateSessionData(conditionalAccessResult.ConditionalAccessPolicyName!,
                    conditionalAccessResult.WorkflowName!, request.ServiceType,
                    request.ApplicationId, request.ApplicationName, request.Username, user,
                    conditionalAccessResult.AuthenticationWorkflow.AuthenticationWorkflowSteps, (byte)(stepIndex + 1),
                    request.StsUrl, request.ServiceProviderType, request.ServiceProviderGuid, request.AgentSessionData);
                // The cache entry is the session's only state. It expires 20 minutes from now, and
                // every later method that calls Set again starts a new 20-minute window. Once it
                // expires, the session id maps to nothing and later calls report a timeout.
                _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));
                var serviceProviderType = request.ServiceProviderType;
                var sessionId = sessionData.SessionId;
                // Takes list position 0 as the step being prompted, and shows it to the agent as
                // step 1 of SessionWorkflowSteps.Count.
                var sessionWorkflowStep = sessionData.SessionWorkflowSteps[stepIndex];
                var authenticationMethodOptions = await GetAuthenticationMethodOptions(sessionData);
                // The nulls leave the prompt's remaining fields unset for a first display;
                // CurrentAuthenticatorId comes from whatever CreateSessionData set on the new
                // session.
                var agentDisplayPromptInstruction = new AgentDisplayPromptInstruction(serviceProviderType, sessionId,
                    sessionWorkflowStep, authenticationMethodOptions, stepIndex + 1,
                    sessionData.SessionWorkflowSteps.Count, null, null, null, sessionData.CurrentAuthenticatorId,
                    null, null);
                return agentDisplayPromptInstruction;
            case ConditionalAccessPolicyAssessment.MfaNotRequired:
                await _activityLogService.Log(request.OrgId, user.DisplayName + " (" + user.Upn + ")",
                    request.ApplicationName, user.IdentitySourceId, request.ServiceType,
                    "Conditional Access Policy " + conditionalAccessResult.ConditionalAccessPolicyName +
                    " assessment - MFA not required", ErrorType.Success, ActivityType.SignIn);
                var agentGrantAccessInstruction = new AgentGrantAccessInstruction(request.ServiceProviderType);
                return agentGrantAccessInstruction;
            case ConditionalAccessPolicyAssessment.Blocked:
                await _activityLogService.Log(request.OrgId, user.DisplayName + " (" + user.Upn + ")",
                    request.ApplicationName, user.IdentitySourceId, request.ServiceType,
                    "Conditional Access Policy " + conditionalAccessResult.ConditionalAccessPolicyName +
                    " assessment - Blocked", ErrorType.AccessDenied, ActivityType.SignIn);
                var agentDenyAccessInstruction =
                    new AgentDenyAccessInstruction(request.ServiceProviderType, "Access Blocked by Policy");
                return agentDenyAccessInstruction;
            // An unknown assessment gets the same deny message as Blocked, but it is logged as
            // UnknownErrorType, not AccessDenied.
            default:
                await _activityLogService.Log(request.OrgId, user.DisplayName + " (" + user.Upn + ")",
                    request.ApplicationName, user.IdentitySourceId, request.ServiceType,
                    "Conditional Access Policy " + conditionalAccessResult.ConditionalAccessPolicyName +
                    " assessment value not known", ErrorType.UnknownErrorType, ActivityType.SignIn);
                var result = new AgentDenyAccessInstruction(request.ServiceProviderType, "Access Blocked by Policy");
                return result;
        }
    }

    /// <summary>
    /// Lets the user switch method within the current step. The chosen method moves to the front of
    /// the step's AuthMethods list, and the step number stays the same.
    /// </summary>
    public async Task<AgentInstruction> ChangeCurrentStepAuthMethod(string sessionId, string newAuthCode)
    {
        if (!_memoryCache.TryGetValue(sessionId, out SessionData? sessionData))
        {
            // The provider type is passed as null because it is stored in the session that could
            // not be found.
            return new AgentDenyAccessInstruction(null, "Your login session has timed out");
        }
    
        // CurrentStep is 1-based, so subtract 1 to index the step list.
        var currentSessionWorkflowStep = sessionData!.SessionWorkflowSteps[sessionData.CurrentStep - 1];

        // Reorder the authentication methods so that the selected one is first
        string[] authMethods = currentSessionWorkflowStep.AuthMethods.Split(",");
        // The match is exact and case-sensitive against the comma-split entries, with no trimming.
        // A code that is not in the step throws, and no deny instruction is returned.
        if (!authMethods.Contains(newAuthCode))
        {
            throw new ArgumentException("New auth code not found in step!");
        }
        // Builds the new list with the chosen code first and the rest in their old order; for
        // example, "OTP,PUSH,SMS" with newAuthCode "SMS" becomes "SMS,OTP,PUSH".
        string newAuthMethods = newAuthCode;
        foreach (string authMethod in authMethods)
        {
            if (authMethod != newAuthCode)
            {
                newAuthMethods += "," + authMethod;
            }
        }
        // This changes the step object inside the cached session. The selection and sub-step state
        // are then cleared, because they belonged to the method that was previously first.
        currentSessionWorkflowStep.AuthMethods = newAuthMethods;
        sessionData.CurrentAuthenticatorId = null;
        sessionData.WorkflowSubStepType = null;
        // Saving again renews the 20-minute expiry for this session.
        _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));
        
        var serviceProviderType = sessionData.ServiceProviderType;
        var newSessionId = sessionId;
        var sessionWorkflowStep = sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1];
        // The options are recalculated after the reorder, so they reflect the newly chosen method
        // first.
        var authenticationMethodOptions = await GetAuthenticationMethodOptions(sessionData);
        var agentDisplayPromptInstruction = new AgentDisplayPromptInstruction(serviceProviderType, newSessionId,
            sessionWorkflowStep, authenticationMethodOptions, sessionData.CurrentStep,
            sessionData.SessionWorkflowSteps.Count, null, null, null, sessionData.CurrentAuthenticatorId, null,
            null);
        return agentDisplayPromptInstruction;
    }
    
    /// <summary>
    /// Records which authenticator the user picked for the current step, without changing the step
    /// or its methods. The id is stored as given, null included, and it is not checked here.
    /// </summary>
    public async Task<AgentInstruction> ChangeCurrentStepAuthenticator(string sessionId, string? authenticatorId)
    {
        if (!_memoryCache.TryGetValue(sessionId, out SessionData? sessionData))
        {
            return new AgentDenyAccessInstruction(null, "Your login session has timed out");
        }

        sessionData!.CurrentAuthenticatorId = authenticatorId;
        // Clearing the sub-step type makes the next prompt start that authenticator's interaction
        // from the beginning.
        sessionData.WorkflowSubStepType = null;
        _memoryCache.Set(sessionData.SessionId, sessionData, DateTimeOffset.UtcNow.AddMinutes(20));

        var serviceProviderType = sessionData.ServiceProviderType;
        var newSessionId = sessionId;
        var sessionWorkflowStep = sessionData.SessionWorkflowSteps[sessionData.CurrentStep - 1];
        var authenticationMethodOptions = await GetAuthenticationMethodOptions(sessionData);
        var agentDisplayPromptInstruction = new AgentDisplayPromptInstruction(serviceProviderType, newSessionId,
            sessionWorkflowStep, authenticationMethodOptions, sessionData.CurrentStep,
            sessionData.SessionWorkflowSteps.Count, null, null, null, sessionData.CurrentAuthenticatorId, null,
            null);
        return agentDisplayPromptInstruction;
    }

    /// <summary>
    /// Deletes a workflow by id, in this order: it must exist, the caller must hold delete ("DE")
    /// rights on it, and no conditional access policy may still reference it.
    /// </summary>
    public async Task DeleteAuthenticationWorkflow(AuthenticationWorkflowDeletionRequest request)
    {
        // The specification loads the workflow together with its ConditionalAccessPolicies, which
        // the assignment check below depends on.
        var authenticationWorkflow =
            await _asyncAuthenticationWorkflowRepository.FirstOrDefaultAsync(
                new AuthenticationWorkflowWithConditionalAccessPoliciesByAuthenticationWorkflowIdSpecification(
                    request.AuthenticationWorkflowId));
        if (authenticationWorkflow == null)
        {
            throw new ArgumentException("Workflow not found");
        }

        if (!await PermissionsHelper.CanUserOperateResource(
                request.PermissionsClaimValue, authenticationWorkflow, "DE"))
        {
            throw new AuthorizationException("You are not authorized to delete this Authentication Workflow");
        }

        // Any assigned policy blocks deletion. The exception message names each one on its own
        // CRLF-terminated line, so the caller can see which policies to detach first.
        if (authenticationWorkflow.ConditionalAccessPolicies.Count > 0)
        {
            string message =
                "The policy or policies listed below are assigned to this Authentication Workflow so it cannot be deleted\r\n\r\n";
            foreach (var policy in authenticationWorkflow.ConditionalAccessPolicies)
            {
                message += policy.Name + "\r\n";
            }

            throw new ArgumentException(message);
        }

        await _asyncAuthenticationWorkflowRepository.DeleteAsync(authenticationWorkflow);
    }

    /// <summary>
    /// Replaces a workflow's name, description and whole step list after an existence check, an
    /// update ("UP") permission check and step validation.
    /// </summary>
    public async Task UpdateAuthenticationWorkflow(AuthenticationWorkflowUpdateRequest request)
    {
        var authenticationWorkflow =
            await _asyncAuthenticationWorkflowRepository.FirstOrDefaultAsync(
                new AuthenticationWorkflowWithStepsSpecification(request.AuthenticationWorkflowId));
        if (authenticationWorkflow == null)
        {
            throw new ArgumentException("Workflow not found");
        }

        if (!await PermissionsHelper.CanUserOperateResource(
                request.PermissionsClaimValue, authenticationWorkflow, "UP"))
        {
            throw new AuthorizationException("You are not authorized to update this policy");
        }

        // For each position i, exactly one step must have StepOrder i + 1, so the orders must be
        // exactly 1..n with no gaps or repeats. For example, three steps ordered 1,2,2 fail at i =
        // 2, where no step has order 3.
        for (int i = 0; i < request.AuthenticationWorkflowSteps.Count; i++)
        {
            if (request.AuthenticationWorkflowSteps.Count(x => x.StepOrder == i + 1) !=
                1)
            {
                throw new ArgumentException("One or more steps have incorrect step order values!");
            }

            // A null, empty or whitespace-only AuthMethods string is rejected here, before it is
            // split below.
            if (String.IsNullOrWhiteSpace(request.AuthenticationWorkflowSteps[i].AuthMethods))
            {
                throw new ArgumentException("All steps must contain at least one authentication method!");
            }

            string[] authMethods = request.AuthenticationWorkflowSteps[i].AuthMethods.Split(",");
            // A repeated code within one step is rejected: "OTP,OTP" splits into 2 entries but
            // only 1 distinct. Comparison is exact string equality, so entries differing only by
            // spaces count as distinct.
            if (authMethods.Count() != authMethods.Distinct().Count())
            {
                throw new ArgumentException("One or more steps contain duplicate authentication methods!");
            }
        }

        authenticationWorkflow.Name = request.Name;
        authenticationWorkflow.Description = request.Description;
        // New step objects replace the existing collection completely and carry only StepOrder and
        // AuthMethods; nothing from the old steps is kept.
        authenticationWorkflow.AuthenticationWorkflowSteps =
            request.AuthenticationWorkflowSteps.Select(x => new AuthenticationWorkflowStep()
                    { StepOrder = x.StepOrder, AuthMethods = x.AuthMethods })
                .ToList();
        await _asyncAuthenticationWorkflowRepository.UpdateAsync(authenticationWorkflow);
    }

    /// <summary>
    /// Creates a workflow in request.OrgId after the top-level permission check, applying the same
    /// step validation as the update.
    /// </summary>
    public async Task CreateAuthenticationWorkflow(AuthenticationWorkflowCreateRequest request)
    {
        if (!PermissionsHelper.CanUserCreateTopLevelResourceOrInstallLicense(
                request.PermissionsClaimValue, request.OrgId, "UP"))
        {
            throw new AuthorizationException("You are not authorized to create Authentication Workflows!");
        }

        // Same rules as the update: StepOrder values must form exactly 1..n, each step needs a
        // non-blank AuthMethods, and no code may repeat within a step.
        for (int i = 0; i < request.AuthenticationWorkflowSteps.Count; i++)
        {
            if (request.AuthenticationWorkflowSteps.Count(x => x.StepOrder == i + 1) !=
                1)
            {
                throw new ArgumentException("One or more steps have incorrect step order values!");
            }

            if (String.IsNullOrWhiteSpace(request.AuthenticationWorkflowSteps[i].AuthMethods))
            {
                throw new ArgumentException("All steps must contain at least one authentication method!");
            }

            string[] authMethods = request.AuthenticationWorkflowSteps[i].AuthMethods.Split(",");
            if (authMethods.Count() != authMethods.Distinct().Count())
            {
                throw new ArgumentException("One or more steps contain duplicate authentication methods!");
            }
        }

        // The new workflow takes its org from the request, and its steps are built fresh from the
        // request's StepOrder and AuthMethods.
        var newAuthenticationWorkflow = new AuthenticationWorkflow()
        {
            Description = request.Description, Name = request.Name,
            AuthenticationWorkflowSteps = request.AuthenticationWorkflowSteps.Select(x =>
                new AuthenticationWorkflowStep() { StepOrder = x.StepOrder, AuthMethods = x.AuthMethods }).ToList(),
            OrgId = request.OrgId
        };
        await _asyncAuthenticationWorkflowRepository.AddAsync(newAuthenticationWorkflow);
    }

    /// <summary>
    /// Gives the caller the session of a finished workflow. It throws, and returns nothing, if the
    /// session has expired or its steps are not all done.
    /// </summary>
    public SessionData GetSessionDataForCompletedWorkflow(string sessionId)
    {
        if (!_memoryCache.TryGetValue(sessionId, out SessionData? sessionData))
        {
            throw new ArgumentException("Session does not exist!");
        }

        // A workflow counts as complete once CurrentStep has moved past the last step. With 2
        // steps, CurrentStep 2 is still incomplete, and CurrentStep 3 passes.
        if (sessionData!.CurrentStep <= sessionData.SessionWorkflowSteps.Count)
        {
            throw new ArgumentException("Workflow incomplete!");
        }

        return sessionData;
    }
}
