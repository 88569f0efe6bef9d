/*
 * Request object pairing an agent with a service provider by their integer ids; the constructor
 * only forwards the service type and the requesting user's name and id to RequestBase.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class AssignAgentServiceProviderRequest : RequestBase
    {
        public AssignAgentServiceProviderRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {
        }
        public int ServiceProviderId { get; set; }
        public int AgentId { get; set; }
    }
}
