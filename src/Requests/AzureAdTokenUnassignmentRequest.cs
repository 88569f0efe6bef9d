/*
 * Input for unassigning one token from an Azure user; besides the UPN and serial number, it can
 * carry already-loaded Token, TokenAssignment and AzureAdIdentitySource entities and a flag for
 * removing the token from the app.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class AzureAdTokenUnassignmentRequest : RequestBase
    {
        public AzureAdTokenUnassignmentRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }

        public int OrgId { get; set; }
        public int IdentitySourceId { get; set; }
        public string Upn { get; set; }
        public string SerialNumber { get; set; }
        public bool RemoveTokenFromSafeIdApp { get; set; }
        public Token Token { get; set; }
        public TokenAssignment TokenAssignment { get; set; }
        public AzureAdIdentitySource AzureAdIdentitySource { get; set; }
    }
}
