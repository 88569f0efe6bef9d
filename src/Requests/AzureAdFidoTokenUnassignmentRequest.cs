/*
 * Input for unassigning a FIDO token from an Azure user, with the user and the token named by
 * Azure string ids.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class AzureAdFidoTokenUnassignmentRequest : RequestBase
    {
        public AzureAdFidoTokenUnassignmentRequest( ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }

        public int IdentitySourceId { get; set; }
        public string AzureUserId { get; set; }

        public string AzureTokenId { get; set; }

        /// <summary>
        /// Nullable, so null means no local assignment id was supplied.
        /// </summary>
        public int? TokenAssignmentId { get; set; }

    }
}
