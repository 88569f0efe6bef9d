namespace ApplicationCore.Entities;

/// <summary>
/// A session's copy of one workflow step. AuthMethods is a comma-separated list of auth codes;
/// the first one is the method in use.
/// </summary>
public class SessionWorkflowStep : AuthenticationWorkflowStepBase
{
}
