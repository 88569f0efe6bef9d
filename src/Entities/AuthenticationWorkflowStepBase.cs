namespace ApplicationCore.Entities;

public class AuthenticationWorkflowStepBase
{
}
