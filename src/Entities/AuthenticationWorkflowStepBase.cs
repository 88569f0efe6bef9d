namespace ApplicationCore.Entities;

/// <summary>
/// One step of a workflow as a request gives it. StepOrder is 1-based; AuthMethods is a
/// comma-separated list of auth codes, the first being the method offered first.
/// </summary>
public class AuthenticationWorkflowStepBase
{
    public int StepOrder { get; set; }
    public string AuthMethods { get; set; }
}
