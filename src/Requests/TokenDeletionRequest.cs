/*
 * Asks to delete token TokenId in organisation OrgId; unlike the note requests, its constructor
 * also takes an optional azureKeyVaultId, null by default, for RequestBase.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class TokenDeletionRequest : RequestBase
    {
        public TokenDeletionRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId = null)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }

        public int OrgId { get; set; }

        public int TokenId { get; set; }
    }
}
