using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    /// <summary>
    /// Opens a login session. The user is looked up by Username and the service provider's
    /// attributes, except for EAM (IdentitySourceIdentifier and UserIdentifier) and the admin
    /// console (IdentitySourceIdentifier).
    /// </summary>
    public class StartSessionRequest
    {
        public string Username { get; set; }
        public int ApplicationId { get; set; }
        public string ApplicationName { get; set; }
        public int OrgId { get; set; }
        public ServiceType ServiceType { get; set; }
        public string StsUrl { get; set; }
        public ServiceProviderType ServiceProviderType { get; set; }
        public string ServiceProviderGuid { get; set; }
        public List<ServiceProviderAttribute> ServiceProviderAttributes { get; set; }
        public string IdentitySourceIdentifier { get; set; }
        public string UserIdentifier { get; set; }
        public object? AgentSessionData { get; set; }
    }
}
