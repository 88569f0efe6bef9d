/*
 * Request object linking an application to a domain by their integer ids; the constructor passes
 * the service type and the requesting user's details to RequestBase unchanged.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using System;

namespace ApplicationCore.Requests
{
    public class AssignApplicationDomainRequest : RequestBase
    {
        public AssignApplicationDomainRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {
        }
        public int ApplicationId { get; set; }
        public int DomainId { get; set; }
    }
}
