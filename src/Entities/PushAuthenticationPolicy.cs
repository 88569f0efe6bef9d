namespace ApplicationCore.Entities;

public class PushAuthenticationPolicy
{
}
