using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    /// <summary>
    /// Checks whether the token SerialNumber of product SkuString (manufacturer/model/product) can be assigned to Upn.
    /// </summary>
    public class TokenCanBeAssignedRequest : RequestBase
    {
        public TokenCanBeAssignedRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId = null)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }

        public int IdentitySourceId { get; set; }
        public string Upn { get; set; }
        public string SkuString { get; set; }
        public string SerialNumber { get; set; }
    }
}
