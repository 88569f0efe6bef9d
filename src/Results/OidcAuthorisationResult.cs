using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Results;
/// <summary>
/// Each constructor sets NextAction and only the properties that action needs.
/// </summary>
public class OidcAuthorisationResult
{
    // This constructor is used when further processing is required by the customer EAM server i.e. Customer is doing local workflow processing.
    public OidcAuthorisationResult(int applicationId, SessionWorkflowStep sessionWorkflowStep, List<AuthenticationMethodOption> authenticationMethodOptions, string sessionId, int currentStep, int totalNumberOfSteps, string currentAuthenticatorId)
    {
        this.ApplicationId = applicationId;
        this.NextAction = OidcNextAction.DirectUserToWorkflow;
        this.SessionWorkflowStep = sessionWorkflowStep;
        this.AuthenticationMethodOptions = authenticationMethodOptions;
        this.SessionId = sessionId;
        this.CurrentStep = currentStep;
        this.TotalNumberOfSteps = totalNumberOfSteps;
        this.CurrentAuthenticatorId = currentAuthenticatorId;
    }

    /// <summary>
    /// Display an error to the end user
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="errorCode"></param>
    /// <param name="errorMessage"></param>
    public OidcAuthorisationResult(int? applicationId, int errorCode, string errorMessage)
    {
        this.ApplicationId = applicationId;
        this.NextAction = OidcNextAction.DisplayError;
        this.ErrorCode = errorCode;
        this.ErrorMessage = errorMessage;
    }

    /// <summary>
    /// Read NextAction first to know which other properties hold values.
    /// </summary>
    public OidcNextAction NextAction { get; }
    public int? ApplicationId { get; }
    public string SessionId { get; }
    public SessionWorkflowStep SessionWorkflowStep { get; }
    public List<AuthenticationMethodOption> AuthenticationMethodOptions { get; }
    public int CurrentStep { get; }
    public int TotalNumberOfSteps { get; }
    /// <summary>
    /// The Authenticator ID that was last executed e.g. Microsoft Authenticator
    /// </summary>
    public string? CurrentAuthenticatorId { get; set; }
    /// <summary>
    /// This will be a non-null value only if there is an error 
    /// </summary>
    public int? ErrorCode { get; }
    public string ErrorMessage { get; }
}
