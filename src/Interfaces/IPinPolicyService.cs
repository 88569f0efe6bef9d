/*
 * Updates and creates PIN policies from request objects and returns no result.
 */
using ApplicationCore.Requests;

namespace ApplicationCore.Interfaces;

public interface IPinPolicyService
{
    Task UpdatePinPolicy(PinPolicyUpdateRequest request);
    Task CreatePinPolicy(PinPolicyCreateRequest request);
}
