/*
 * Updates and creates RFID token policies from request objects and returns no result.
 */
using ApplicationCore.Requests;

namespace ApplicationCore.Interfaces;

public interface IRfidTokenPolicyService
{
    Task UpdateRfidTokenPolicy(RfidTokenPolicyUpdateRequest request);
    Task CreateRfidTokenPolicy(RfidTokenPolicyCreateRequest request);
}
