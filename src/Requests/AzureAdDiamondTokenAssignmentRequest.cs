/*
 * Input for assigning a token to an Azure user, named by serial number and one
 * SoftwareTokenOathId, with its seed bytes, an activate flag, sign-in and install options, and QR
 * email details.
 */
using ApplicationCore.Enums;
using ApplicationCore.Results;

namespace ApplicationCore.Requests
{
    public class AzureAdDiamondTokenAssignmentRequest : RequestBase
    {
        public AzureAdDiamondTokenAssignmentRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }

        public int IdentitySourceId { get; set; }
        public string Upn { get; set; }
        public string SerialNumber { get; set; }
        public string SoftwareTokenOathId { get; set; }
        public byte[] Seed { get; set; }
        /// <summary>
        /// The QR version of this request has no ActivateToken counterpart.
        /// </summary>
        public bool ActivateToken { get; set; }
        public bool SetCodeAsDefaultSignIn { get; set; }
        public SafeIdTokenInstallType SafeIdTokenInstallType { get; set; }
        public string EmailForQr { get; set; }
        public string EmailNameForQr { get; set; }
    }
}
