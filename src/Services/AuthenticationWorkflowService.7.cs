using ApplicationCore.Interfaces;

namespace ApplicationCore.Services;

public partial class AuthenticationWorkflowService : IAuthenticationWorkflowService
{
}
