/*
 * Request to delete one FIDO authentication method; it carries the whole AzureAdIdentitySource
 * entity, not just its id, plus the Azure user id and the method id as strings.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class AzureAdDeleteFidoTokenRequest : RequestBase
    {
        public AzureAdDeleteFidoTokenRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {
        }

        public AzureAdIdentitySource AzureAdIdentitySource { get; set; }
        public string AzureUserId { get; set; }
        public string AuthenticationMethodId { get; set; }
    }
}
