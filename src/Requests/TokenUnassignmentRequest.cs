/*
 * The constructor passes the requester's details and an optional azureKeyVaultId, null by default,
 * to RequestBase.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    /// <summary>
    /// Removes the token assignment TokenAssingmentId, whatever the directory type.
    /// </summary>
    public class TokenUnassignmentRequest : RequestBase
    {
        public TokenUnassignmentRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId = null)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }

        public int TokenAssingmentId { get; set; }
        /// <summary>
        /// Same flag as in SalesForceTokenUnassignmentRequest: it asks that the token also be taken
        /// off the SafeID app.
        /// </summary>
        public bool RemoveTokenFromSafeIdApp { get; set; }
    }
}
