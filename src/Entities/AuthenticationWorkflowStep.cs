namespace ApplicationCore.Entities;

public class AuthenticationWorkflowStep
{
}
