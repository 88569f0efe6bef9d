/*
 * Input for registering a FIDO credential for an Azure user by UPN: FidoMakeCredentialResult holds
 * the credential data, alongside an email address and name tied to the FIDO PIN.
 */
using ApplicationCore.Enums;
using ApplicationCore.Results;

namespace ApplicationCore.Requests
{
    public class AzureAdFidoTokenAssignmentRequest : RequestBase
    {
        public AzureAdFidoTokenAssignmentRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }

        public int IdentitySourceId { get; set; }
        public string Upn { get; set; }
        public FidoMakeCredentialResult FidoMakeCredentialResult { get; set; }
        public string EmailForFidoPin { get; set; }
        public string EmailNameForFidoPin { get; set; }
    }
}
