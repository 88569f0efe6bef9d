/*
 * Input for assigning tokens in bulk for one organisation and identity source, with flags for
 * activating them and for setting code as the default sign-in, plus one install type for the
 * batch.
 */
using ApplicationCore.Enums;
using System.Collections.Generic;

namespace ApplicationCore.Requests
{
    public class AzureAdBulkTokenAssignmentRequest : RequestBase
    {
        public AzureAdBulkTokenAssignmentRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
            // Starts as an empty list, so entries can be added without a null check.
            BulkTokenRequests = new List<BulkTokenRequest>();
        }

        public int OrgId { get; set; }
        public int IdentitySourceId { get; set; }
        public bool ActivateTokens { get; set; }
        public SafeIdTokenInstallType SafeIdTokenInstallType { get; set; }
        public bool SetDefaultSignInToCode { get; set; }
        public TokenIdentifierType TokenIdentifierType { get; set; }
        public List<BulkTokenRequest> BulkTokenRequests { get; set; }
    }
}
