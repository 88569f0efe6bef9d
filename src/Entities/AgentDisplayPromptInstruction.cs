/*
 * An immutable instruction that carries everything the agent needs to show one prompt: the
 * session, the step and its position, the offered methods, sub-step data and an optional error.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

/// <summary>
/// Asks the agent to prompt for the current step (or its sub-step when WorkflowSubStepType is
/// set). With an error message the action type is DisplayStepPromptWithErrorMessage.
/// </summary>
public class AgentDisplayPromptInstruction : AgentInstruction
{
    /// <summary>
    /// The action type depends only on errorMessage, so an errorCode passed without a message still
    /// gives DisplayStepPrompt.
    /// </summary>
    public AgentDisplayPromptInstruction(ServiceProviderType? serviceProviderType, string sessionId,
        SessionWorkflowStep workflowStep, List<AuthenticationMethodOption> authenticationMethodOptions,
        int currentStep, int totalNumberOfSteps, WorkflowSubStepType? workflowSubStepType,
        string? workflowSubStepPrompt, TokenSelfActivationOptions? tokenSelfActivationOptions,
        string? currentAuthenticatorId, string? errorMessage = null, int? errorCode = null)
        : base(errorMessage == null ? AgentActionType.DisplayStepPrompt : AgentActionType.DisplayStepPromptWithErrorMessage,
            serviceProviderType)
    {
        SessionId = sessionId;
        WorkflowStep = workflowStep;
        AuthenticationMethodOptions = authenticationMethodOptions;
        // CurrentStep and TotalNumberOfSteps are copied as given, with no check that the first
        // lies within the second.
        CurrentStep = currentStep;
        TotalNumberOfSteps = totalNumberOfSteps;
        // The sub-step type and its prompt are separate nullable values, and nothing here requires
        // the prompt when the type is set.
        WorkflowSubStepType = workflowSubStepType;
        WorkflowSubStepPrompt = workflowSubStepPrompt;
        TokenSelfActivationOptions = tokenSelfActivationOptions;
        CurrentAuthenticatorId = currentAuthenticatorId;
        ErrorMessage = errorMessage;
        ErrorCode = errorCode;
    }

    /// <summary>
    /// Every property is get-only, so the instruction cannot change after construction.
    /// </summary>
    public string SessionId { get; }
    public SessionWorkflowStep WorkflowStep { get; }
    public List<AuthenticationMethodOption> AuthenticationMethodOptions { get; }
    public int CurrentStep { get; }
    public int TotalNumberOfSteps { get; }
    public WorkflowSubStepType? WorkflowSubStepType { get; }
    public string? WorkflowSubStepPrompt { get; }
    public TokenSelfActivationOptions? TokenSelfActivationOptions { get; }
    public string? CurrentAuthenticatorId { get; }
    public string? ErrorMessage { get; }
    public int? ErrorCode { get; }
}
