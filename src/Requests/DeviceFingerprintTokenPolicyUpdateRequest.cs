/*
 * Fields for changing a device fingerprint token policy. It mirrors the create request, but a
 * PolicyId takes the place of OrgId. The base gets a null key vault id.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class DeviceFingerprintTokenPolicyUpdateRequest : RequestBase
{
    public DeviceFingerprintTokenPolicyUpdateRequest(ServiceType serviceType, string? nameOfUserMakingRequest, string? userIdMakingRequest) 
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, null)
    {
    }
    
    /// <summary>
    /// Selects the policy to change. No organisation id is carried.
    /// </summary>
    public int PolicyId { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public PolicyStatus PolicyStatus { get; set; }
    public bool PinRequired { get; set; }
    public bool SelfRegistrationAllowed { get; set; }
    public bool ActivationRequired { get; set; }
    public int? IdentitySourceId { get; set; }
}
