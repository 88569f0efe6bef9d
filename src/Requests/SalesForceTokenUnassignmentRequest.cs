using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    /// <summary>
    /// Request to unassign one token from a Salesforce user, keyed by the Salesforce-side token id string.
    /// </summary>
    public class SalesForceTokenUnassignmentRequest : RequestBase
    {
        public SalesForceTokenUnassignmentRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {

        }
        public int OrgId { get; set; }
        public int IdentitySourceId { get; set; }
        public string SalesForceUserId { get; set; }
        public string SalesForceTokenId { get; set; }
        /// <summary>
        /// When true, the token is also removed from the SafeID app.
        /// </summary>
        public bool RemoveTokenFromSafeIdApp { get; set; }
    }
}
