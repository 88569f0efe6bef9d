using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    /// <summary>
    /// Removes the token of assignment TokenAssingmentId from the SafeID app.
    /// </summary>
    public class TokenAssignmentSafeIdAppTokenRemovalRequest : RequestBase
    {
        public TokenAssignmentSafeIdAppTokenRemovalRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId = null)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }

        public int TokenAssingmentId { get; set; }
    }
}
