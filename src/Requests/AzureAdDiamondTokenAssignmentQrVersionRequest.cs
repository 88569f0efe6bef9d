/*
 * Input for assigning a token in its QR form to an Azure user by UPN and serial number, carrying
 * the seed bytes, the default sign-in and install choices, and an email address and name for the
 * QR.
 */
using ApplicationCore.Enums;
using ApplicationCore.Results;
using System.Collections.Generic;

namespace ApplicationCore.Requests
{
    public class AzureAdDiamondTokenAssignmentQrVersionRequest : RequestBase
    {
        public AzureAdDiamondTokenAssignmentQrVersionRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }

        public int IdentitySourceId { get; set; }
        public string Upn { get; set; }
        public string SerialNumber { get; set; }
        /// <summary>
        /// A list here, where the non-QR assignment request holds a single SoftwareTokenOathId.
        /// </summary>
        public List<string> ExistingSoftwareTokenOathIds { get; set; }
        public byte[] Seed { get; set; }
        public bool SetCodeAsDefaultSignIn { get; set; }
        public SafeIdTokenInstallType SafeIdTokenInstallType { get; set; }
        public string EmailForQr { get; set; }
        public string EmailNameForQr { get; set; }
    }
}
