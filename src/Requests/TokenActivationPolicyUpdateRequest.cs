/*
 * Mirrors the create request, but it targets an existing policy by PolicyId instead of naming an
 * OrgId; the constructor only hands the requester's details to RequestBase.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    /// <summary>
    /// Request to update the token activation policy identified by PolicyId.
    /// </summary>
    public class TokenActivationPolicyUpdateRequest : RequestBase
    {
        public TokenActivationPolicyUpdateRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {
        }

        public int PolicyId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public PolicyStatus PolicyStatus { get; set; }
        public bool AllowUsersToRequestActivationCode { get; set; }
        public string ContactInformationForActivation { get; set; }
        public bool SendActivationCodeAfterSelfRegister { get; set; }
        /// <summary>
        /// Nullable, like the create request's field, so an update can carry no identity source at
        /// all.
        /// </summary>
        public int? IdentitySourceId { get; set; }
    }
}
