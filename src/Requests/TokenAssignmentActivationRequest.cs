/*
 * Names the token to activate by assignment id alone; the constructor forwards the requester's
 * service type, name and id, plus an optional azureKeyVaultId that defaults to null, to
 * RequestBase.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    /// <summary>
    /// Activates the token of assignment TokenAssingmentId.
    /// </summary>
    public class TokenAssignmentActivationRequest : RequestBase
    {
        public TokenAssignmentActivationRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId = null)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }

        public int TokenAssingmentId { get; set; }
    }
}
