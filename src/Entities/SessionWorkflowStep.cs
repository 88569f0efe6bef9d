namespace ApplicationCore.Entities;

public class SessionWorkflowStep
{
}
