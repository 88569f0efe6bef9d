/*
 * Creates and updates device fingerprint token policies from request objects; neither call returns
 * the stored policy.
 */
using ApplicationCore.Requests;

namespace ApplicationCore.Interfaces;

public interface IDeviceFingerprintTokenPolicyService
{
    Task CreateDeviceFingerprintTokenPolicy(DeviceFingerprintTokenPolicyCreateRequest request);
    Task UpdateDeviceFingerprintTokenPolicy(DeviceFingerprintTokenPolicyUpdateRequest request);
}
