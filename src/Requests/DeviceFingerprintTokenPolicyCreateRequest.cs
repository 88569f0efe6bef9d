/*
 * Fields for creating a device fingerprint token policy in an organisation. It carries PIN,
 * self-registration and activation flags and an optional identity source. The base gets a null key
 * vault id.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Requests;

public class DeviceFingerprintTokenPolicyCreateRequest : RequestBase
{
    public DeviceFingerprintTokenPolicyCreateRequest(ServiceType serviceType, string? nameOfUserMakingRequest, string? userIdMakingRequest) 
        : base(serviceType, nameOfUserMakingRequest, userIdMakingRequest, null)
    {
    }
    
    public int OrgId { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public PolicyStatus PolicyStatus { get; set; }
    public bool PinRequired { get; set; }
    public bool SelfRegistrationAllowed { get; set; }
    public bool ActivationRequired { get; set; }
    /// <summary>
    /// Nullable, so a policy does not have to name an identity source.
    /// </summary>
    public int? IdentitySourceId { get; set; }
}
