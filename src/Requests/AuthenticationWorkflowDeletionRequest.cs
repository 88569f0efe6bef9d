/*
 * Request to delete one authentication workflow, named only by its id; the requesting user's name
 * and id go to RequestBase through the constructor.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class AuthenticationWorkflowDeletionRequest : RequestBase
    {
        public AuthenticationWorkflowDeletionRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {
        }

        public int AuthenticationWorkflowId { get; set; }

    }
}
