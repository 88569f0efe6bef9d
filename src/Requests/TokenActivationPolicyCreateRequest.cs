/*
 * Carries the fields of a new token activation policy. The constructor only forwards the
 * requester's service type, name and id to RequestBase, and every policy field is set afterwards
 * through its property.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests
{
    /// <summary>
    /// Request to create a token activation policy; a null IdentitySourceId makes it org-wide.
    /// </summary>
    public class TokenActivationPolicyCreateRequest : RequestBase
    {
        public TokenActivationPolicyCreateRequest(ServiceType serviceType, string nameOfUserMakingRequest, string userIdMakingRequest)
            : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest)
        {
        }

        /// <summary>
        /// Names the organisation that will own the policy; the update request has no such field
        /// and finds its policy by PolicyId instead.
        /// </summary>
        public int OrgId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public PolicyStatus PolicyStatus { get; set; }
        public bool AllowUsersToRequestActivationCode { get; set; }
        public string ContactInformationForActivation { get; set; }
        public bool SendActivationCodeAfterSelfRegister { get; set; }
        public int? IdentitySourceId { get; set; }
    }
}
