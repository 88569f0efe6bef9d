using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    /// <summary>
    /// Activates the OATH token SerialNumber of ManufacturerName for the user Identifier; SyncRequired resyncs it from OtpCode1 and OtpCode2 first.
    /// </summary>
    public class TokenActivationRequest : RequestBase
    {
        public TokenActivationRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId = null)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }

        public int OrgId { get; set; }
        public int IdentitySourceId { get; set; }
        public string Identifier { get; set; }
        public string ManufacturerName { get; set; }
        public string ModelName { get; set; }
        public string ProductName { get; set; }
        public string SerialNumber { get; set; }
        public bool SyncRequired { get; set; }
        public string OtpCode1 { get; set; }
        public string OtpCode2 { get; set; }
    }
}
