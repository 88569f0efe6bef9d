using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    /// <summary>
    /// Installs the token of assignment TokenAssingmentId on the SafeID app, sending the install details to Email.
    /// </summary>
    public class TokenAssignmentSafeIdAppTokenInstallRequest : RequestBase
    {
        public TokenAssignmentSafeIdAppTokenInstallRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId = null)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }

        public int TokenAssingmentId { get; set; }
        public string Email { get; set; }
        public string EmailName { get; set; }
    }
}
