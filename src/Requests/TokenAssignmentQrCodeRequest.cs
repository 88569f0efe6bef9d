using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    /// <summary>
    /// Builds the SafeID QR code of the token of assignment TokenAssingmentId.
    /// </summary>
    public class TokenAssignmentQrCodeRequest : RequestBase
    {
        public TokenAssignmentQrCodeRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId = null)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }

        public int TokenAssingmentId { get; set; }
    }
}
