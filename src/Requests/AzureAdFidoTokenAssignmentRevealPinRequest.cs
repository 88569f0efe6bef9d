/*
 * Request tied to a FIDO token assignment PIN record, picked by the integer
 * FidoTokenAssignmentPinId, for the given UPN within the full AzureAdIdentitySource entity.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class AzureAdFidoTokenAssignmentRevealPinRequest : RequestBase
    {
        public AzureAdFidoTokenAssignmentRevealPinRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {
        }

        public AzureAdIdentitySource AzureAdIdentitySource { get; set; }
        public string Upn { get; set; }
        public int FidoTokenAssignmentPinId { get; set; }
    }
}
