using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

/// <summary>
/// A login session, kept in the memory cache under SessionId (not stored in the database).
/// CurrentStep is 1-based: step n is SessionWorkflowSteps[n - 1], and a CurrentStep past the last
/// step means the workflow is complete.
/// </summary>
public class SessionData
{
    public string SessionId { get; set; }
    public string Username { get; set; }
    public AuthenticationUser AuthenticationUser { get; set; }
    public ServiceType ServiceType { get; set; }
    public int ApplicationId { get; set; }
    public string ApplicationName { get; set; }
    public string ConditionalAccessPolicyName { get; set; }
    public string WorkflowName { get; set; }
    public List<SessionWorkflowStep> SessionWorkflowSteps { get; set; }
    public byte CurrentStep { get; set; }
    public string StsUrl { get; set; }
    public ServiceProviderType ServiceProviderType { get; set; }
    public string ServiceProviderGuid { get; set; }
    public dynamic? AgentSessionData { get; set; }
    /// <summary>
    /// Challenge data of the current step per auth code (e.g. "GCCR" holds the grid card
    /// challenge points); cleared when the step is passed.
    /// </summary>
    public Dictionary<string, dynamic> ChallengeDataByAuthCode { get; set; }
    public string? CurrentAuthenticatorId { get; set; }
    public WorkflowSubStepType? WorkflowSubStepType { get; set; }
    /// <summary>
    /// Data that a sub-step or an Entra method keeps between calls (an Entra session id, or the
    /// first entry of a PIN change).
    /// </summary>
    public object? WorkflowSubStepData { get; set; }
    /// <summary>
    /// The token assignment that passed the current step, for its PIN and activation sub-steps.
    /// </summary>
    public int? CurrentStepAssignmentId { get; set; }
    public int WorkflowStepAttemptCount { get; set; }
}
