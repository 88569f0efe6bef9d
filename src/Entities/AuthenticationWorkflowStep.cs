namespace ApplicationCore.Entities;

/// <summary>
/// A stored step of an authentication workflow.
/// </summary>
public class AuthenticationWorkflowStep : AuthenticationWorkflowStepBase
{
    public int AuthenticationWorkflowStepId { get; set; }
    public int AuthenticationWorkflowId { get; set; }
}
