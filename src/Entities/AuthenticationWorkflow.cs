namespace ApplicationCore.Entities;

public class AuthenticationWorkflow
{
}
