/*
 * Evaluates a conditional access request into a ConditionalAccessResult, and creates or updates
 * conditional access policies from request objects without returning them.
 */
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace ApplicationCore.Interfaces;

public interface IConditionalAccessService
{
    Task<ConditionalAccessResult> ProcessAccessRequest(ConditionalAccessRequest request);
    Task UpdateConditionalAccessPolicy(ConditionalAccessPolicyUpdateRequest request);
    Task CreateConditionalAccessPolicy(ConditionalAccessPolicyCreateRequest request);
}
