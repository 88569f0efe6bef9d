/*
 * Adapts RADIUS MFA requests from an NPS extension client to the authentication workflow service
 * and shapes the instructions it returns into anonymous response objects. MfaCheck runs first: it
 * resolves the service provider from the client id, loads that provider's application and starts a
 * workflow session, returning the session id and first auth method when a prompt is needed. Verify
 * then feeds the user's PAP code or MS-CHAPv2 challenge and response into that session by its
 * session id. Both map prompt, grant and deny instructions to payloads under StatusCode 0, and
 * both turn any exception into a StatusCode 500 object.
 */
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Entities;
using ApplicationCore.Specifications;
using Application = ApplicationCore.Entities.Application;
using ApplicationCore.Enums;

namespace ApplicationCore.Services;

public class NpsExtensionService : INpsExtensionService
{
    private readonly IAuthenticationWorkflowService _authenticationWorkflowService;
    private readonly IAsyncRepository<Application> _asyncApplicationRepository;
    /// <summary>
    /// Queried by the agent OAuth2 client id to find which provider, and through its ApplicationId
    /// which application, a RADIUS client belongs to.
    /// </summary>
    private readonly IAsyncRepository<ServiceProvider> _asyncServiceProviderRepository;
    
    
    
    public NpsExtensionService(IAuthenticationWorkflowService authenticationWorkflowService,
        IAsyncRepository<Application> asyncApplicationRepository ,
        IAsyncRepository<ServiceProvider> asyncServiceProviderRepository)
    {
        _authenticationWorkflowService = authenticationWorkflowService;
        _asyncApplicationRepository = asyncApplicationRepository;
        _asyncServiceProviderRepository = asyncServiceProviderRepository;
    } 
    
    /// <summary>
    /// Starts a workflow session for the user named in the request and tells NPS how to proceed.
    /// Failures come back as return values rather than exceptions: a missing provider gives the
    /// 400-shaped object, and any exception in the try block, including a null application or an
    /// unhandled action type, gives the 500-shaped object.
    /// </summary>
    public async Task<object> MfaCheck(NpsExtensionMfaCheckRequest mfaCheckRequest, string clientId, string requestUrl)
    {
        try
        {
            // Initiating sts workflow
            var serviceProvider = await _asyncServiceProviderRepository.FirstOrDefaultAsync(
                new ServiceProviderWithAttributesByAgentOAuth2ClientIdSpecification(clientId));

            // Returning here means no session is started for an unknown client id.
            if (serviceProvider == null)
            {
                return new
                {
                    StatusCode = 400,
                    message = "A service provider has not been found for this Radius client",
                    success = false
                };
            }
            
            var application = await _asyncApplicationRepository.GetByIdAsync(serviceProvider.ApplicationId);
            
            // If GetByIdAsync finds no application, the dereference of application throws and the
            // catch below returns the 500 response.
            var firstAgentInstruction =  await _authenticationWorkflowService.StartSession(new StartSessionRequest()
            {
                Username = mfaCheckRequest.Username,
                ApplicationId = application!.ApplicationId,
                ApplicationName = application.ApplicationName,
                ServiceType = ServiceType.NpsExtension,
                OrgId = application.OrgId,
                StsUrl = requestUrl,
                ServiceProviderType = ServiceProviderType.NpsExtensionClient,
                ServiceProviderGuid = serviceProvider.ServiceProviderGuid,
                ServiceProviderAttributes = serviceProvider.ServiceProviderAttributes
            });
            
            switch (firstAgentInstruction.AgentActionType)
            {
                case AgentActionType.DisplayStepPrompt:
                case AgentActionType.DisplayStepPromptWithErrorMessage:    
                    
                    var displayPromptSessionInstruction=
                        (AgentDisplayPromptInstruction) firstAgentInstruction;
                    // AuthMethods is comma-separated and only its first entry is sent back, so
                    // "PUSH,OTP" gives authCode "PUSH" and isPush true; the comparison is
                    // case-sensitive and exact.
                    var authCodes = displayPromptSessionInstruction.WorkflowStep.AuthMethods.Split(",");

                    return new
                    {
                        StatusCode = 0,
                        Value = new
                        {
                            validAccess = true,
                            message = GetPrompt(displayPromptSessionInstruction.AuthenticationMethodOptions, displayPromptSessionInstruction.WorkflowSubStepType,
                                displayPromptSessionInstruction.WorkflowSubStepPrompt),
                            sessionId = displayPromptSessionInstruction.SessionId,
                            authCode = authCodes[0],
                            isPush = authCodes[0] == "PUSH"
                        }
                    };
                case AgentActionType.GrantAccess:
                    return new
                    {
                        StatusCode = 0,
                        Value = new
                        {
                            validAccess = false,
                            authCode = false,
                            isPush = false,
                            // we shortcircuit by not running authorize and not including any attributes here as the API
                            // has received that this mfa isn't being utilized, NPS is checking on authentication + authorization flows
                            // by having authCode false the flow is terminated
                        }
                    };
                // This payload differs from the grant payload only in authCode being true.
                case AgentActionType.DenyAccess:
                    return new
                    {
                        StatusCode = 0,
                        Value = new
                        {
                            validAccess = false,
                            authCode = true,
                            isPush = false,
                        }
                    };
                // The exception is caught by the catch below, so an unexpected action type reaches
                // the caller as the 500 response.
                default:
                    throw new InvalidOperationException();
            }
        }
        catch 
        {
            return new
            {
                StatusCode = 500,
                message = "Internal MFA server error",
                success = false
            };
        }
    }
    
    
    
    /// <summary>
    /// Continues the session named by Session_id with the user's credential and maps the next
    /// instruction much as MfaCheck does, adding shortCircuit and errorCode to prompt payloads. The
    /// protocol is lowercased and trimmed first, so " PAP" and "pap" both take the plaintext path.
    /// </summary>
    public async Task<object> Verify(NpsExtensionVerifyRequest verifyRequest, string stsUrl)
    {
        try
        {

            AgentInstruction? agentInstruction = null;

            switch (verifyRequest.Protocol.ToLower().Trim())
            {
                case "pap":
                    agentInstruction =
                        await _authenticationWorkflowService.ProcessWorkflowStepResponse(new ProcessWorkflowStepResponseRequest()
                        {
                            SessionId = verifyRequest.Session_id,
                            ResponseType = WorkflowStepResponseType.Plaintext,
                            Response = verifyRequest.Credential.Code,
                            ResponseMayContainStepAuthChange = true
                        });
                    break;
                // MS-CHAPv2 values arrive base64-encoded; invalid base64 throws FormatException,
                // which the catch turns into the 500 response.
                case "mschapv2":

                    agentInstruction =
                        await _authenticationWorkflowService.ProcessWorkflowStepResponse(new ProcessWorkflowStepResponseRequest()
                        {
                            SessionId = verifyRequest.Session_id,
                            ResponseType = WorkflowStepResponseType.Mschapv2,
                            Response = new Mschapv2WorkflowStepResponse()
                            {
                                Challenge =
                                    Convert.FromBase64String(verifyRequest.Credential.Ms_chap_challenge),
                                Response = Convert.FromBase64String(verifyRequest.Credential.Ms_chap2_response)
                            },
                            ResponseMayContainStepAuthChange = true
                        });
                    break;
                default:
                    return new
                    {
                        StatusCode = 400,
                        message = "Unsupported protocol " + verifyRequest.Protocol + " used for request",
                        success = false
                    };
            }
            
            // Unsupported protocols already returned 400, so agentInstruction is set by this
            // point.
            switch (agentInstruction.AgentActionType)
            {
                case AgentActionType.DisplayStepPrompt:
                case AgentActionType.DisplayStepPromptWithErrorMessage:
                    var displayPromptSessionInstruction =
                        (AgentDisplayPromptInstruction) agentInstruction;
                    var authCodes = displayPromptSessionInstruction.WorkflowStep.AuthMethods.Split(",");
                    
                    // errorCode is 0 for a plain prompt and the instruction's ErrorCode for the
                    // with-error variant, whose ErrorMessage is also put in front of the prompt
                    // text.
                    return new
                    {
                        StatusCode = 0,
                        Value = new
                        {
                            validAccess = true,
                            message = GetPrompt(displayPromptSessionInstruction.AuthenticationMethodOptions, displayPromptSessionInstruction.WorkflowSubStepType,
                                displayPromptSessionInstruction.WorkflowSubStepPrompt, displayPromptSessionInstruction.ErrorMessage),
                            sessionId = displayPromptSessionInstruction.SessionId,
                            authCode = authCodes[0],
                            shortCircuit = GetShortCircuitForVerify(authCodes[0], agentInstruction.AgentActionType),
                            errorCode = agentInstruction.AgentActionType == AgentActionType.DisplayStepPrompt ? 0 : displayPromptSessionInstruction.ErrorCode
                        }
                    };
                // Unlike the MfaCheck grant, this one reports validAccess true.
                case AgentActionType.GrantAccess:
                    return new
                    {
                        StatusCode = 0,
                        Value = new
                        {
                            validAccess = true,
                            authCode = false,
                            // we shortcircuit by including authCode false here
                            // that means we don't need to hit authorize as this isn't a stepprompt activity
                            // here true or false doesn't matter since the authorize result is not used.
                        }
                    };
                // A denial here carries errorCode 401 with both flags false.
                case AgentActionType.DenyAccess:
                    return new
                    {
                        StatusCode = 0,
                        Value = new
                        {
                            validAccess = false,
                            authCode = false,
                            errorCode = 401
                        }
                    };
                default:
                    throw new InvalidOperationException();
            }
        }
        catch 
        {
            return new
            {
                StatusCode = 500,
                message = "Internal MFA server error"
            };
        }
        
    }
    
    /// <summary>
    /// Gives true only when the first auth method is exactly "PUSH" and the instruction is a plain
    /// DisplayStepPrompt; a push prompt that carries an error, or any other method, gives false.
    /// </summary>
    private static bool GetShortCircuitForVerify(string authCode, AgentActionType agentActionType)
    {
        if (authCode != "PUSH")
        {
            return false;
        }

        return agentActionType == AgentActionType.DisplayStepPrompt;
    }
    
    /// <summary>
    /// Uses the sub-step prompt when a sub-step type is set, otherwise the first option's Prompt,
    /// then offers the remaining options by list index. With options [Push, Sms, Call] and no
    /// sub-step it returns "&lt;Push prompt&gt;. Alernatively please enter 1 for Sms or enter 2 for
    /// Call". An empty option list with no sub-step type throws on [0], and the calling method's
    /// catch turns that into the 500 response.
    /// </summary>
    private static string GetPrompt(List<AuthenticationMethodOption> authenticationMethodOptions,
        WorkflowSubStepType? WorkflowSubStepType, string workflowSubStepPrompt, string? errorMessage = null
        )
    {
        var prompt = WorkflowSubStepType != null ? workflowSubStepPrompt : authenticationMethodOptions[0].Prompt;
        if (authenticationMethodOptions.Count > 1)
        {
            prompt += ". Alernatively please ";
            for (var i = 1; i <= authenticationMethodOptions.Count - 1; i++)
            {
                prompt += $"enter {i} for {authenticationMethodOptions[i].AuthMethodName}";
                // i + 1 < Count puts " or " between entries but not after the last.
                if (i != 0 && i + 1 < authenticationMethodOptions.Count)
                {
                    prompt += " or ";
                }
            }
        }

        // Only Verify passes an error message, and it goes before the prompt with a single space
        // between them.
        if (errorMessage != null)
        {
            prompt = errorMessage + " " + prompt;
        }
        
        return prompt;
    }
}
