/*
 * Input for changing an existing workflow's name, description and steps; the workflow is picked by
 * AuthenticationWorkflowId, not by an organisation id as in the create request.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using System.Collections.Generic;

namespace ApplicationCore.Requests
{
    public class AuthenticationWorkflowUpdateRequest : RequestBase
    {
        public AuthenticationWorkflowUpdateRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {
        }

        public int AuthenticationWorkflowId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Null until assigned, since the constructor does not create it.
        /// </summary>
        public List<AuthenticationWorkflowStepBase> AuthenticationWorkflowSteps { get; set; }
    }
}
