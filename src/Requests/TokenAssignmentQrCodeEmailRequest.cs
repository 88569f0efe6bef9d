using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    /// <summary>
    /// Emails the SafeID QR code of the token of assignment TokenAssingmentId to Email.
    /// </summary>
    public class TokenAssignmentQrCodeEmailRequest : RequestBase
    {
        public TokenAssignmentQrCodeEmailRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId = null)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }

        public int TokenAssingmentId { get; set; }
        public string Email { get; set; }
        public string EmailName { get; set; }
    }
}
