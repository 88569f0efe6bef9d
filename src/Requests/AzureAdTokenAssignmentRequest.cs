using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    /// <summary>
    /// Assigns one token to Upn; TokenId, or else TokenProductId with SerialNumber, picks the token
    /// directly.
    /// </summary>
    public class AzureAdTokenAssignmentRequest : RequestBase
    {
        public AzureAdTokenAssignmentRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }

        public int OrgId { get; set; }
        public string Upn { get; set; }
        public int IdentitySourceId { get; set; }
        public string IdentityUUID { get; set; }
        public bool ActivateToken { get; set; }
        public SafeIdTokenInstallType SafeIdTokenInstallType { get; set; }
        /// <summary>
        /// OtpToVerify carries a code for the service to check; no check happens in this class.
        /// </summary>
        public string OtpToVerify { get; set; }
        public string EmailForQr { get; set; }
        public string EmailNameForQr { get; set; }
        public bool SetCodeAsDefaultSignIn { get; set; }
        public int? TimeSkew { get; set; }                  //time skew for soft tokens (may need to send correct time if creating on a PC where time is different to server)
        public TokenIdentifierType TokenIdentifierType { get; set; }
        public string AssetNumber { get; set; }
        public int? TokenId { get; set; }                  //specific token id if needed for direct assignment requests
        public int? TokenProductId { get; set; }           //required for direct assignment requests (if no token id)
        public string SerialNumber { get; set; }           //required for direct assignment requests (if no token id)
    }
}
