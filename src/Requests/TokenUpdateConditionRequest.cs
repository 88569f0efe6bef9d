/*
 * Asks to move token TokenId to condition NewTokenConditionId; the constructor passes the
 * requester's details and an optional azureKeyVaultId to RequestBase.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    public class TokenUpdateConditionRequest : RequestBase
    {
        public TokenUpdateConditionRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest, int? azureKeyVaultId = null)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, azureKeyVaultId)
        {
        }

        public int OrgId { get; set; }

        public int TokenId { get; set; }

        public int NewTokenConditionId { get; set; }

        /// <summary>
        /// Also asks that the token's assignments be removed.
        /// </summary>
        public bool RemoveTokenAssignments { get; set; }
    }
}
