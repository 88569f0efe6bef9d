/*
 * Input for installing a token on the app for an Azure user, identified by organisation, UPN and
 * identity source, with an email address and name and the token's manufacturer and serial number.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class AzureAdTokenSafeIdAppTokenInstallRequest : RequestBase
    {
        public AzureAdTokenSafeIdAppTokenInstallRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }

        public int OrgId { get; set; }
        public string Upn { get; set; }
        public int IdentitySourceId { get; set; }
        public string Email { get; set; }
        public string EmailName { get; set; }
        public string Manufacturer { get; set; }
        public string SerialNumber { get; set; }
        /// <summary>
        /// Nullable, so null means no local token id was given.
        /// </summary>
        public int? TokenId { get; set; }
        public string UserUuid { get; set; }
    }
}
