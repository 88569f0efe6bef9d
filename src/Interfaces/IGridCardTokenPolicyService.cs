/*
 * Creates and updates grid card token policies from request objects and returns no result.
 */
using ApplicationCore.Requests;

namespace ApplicationCore.Interfaces;

public interface IGridCardTokenPolicyService
{
    Task CreateGridCardTokenPolicy(GridCardTokenPolicyCreateRequest request);
    Task UpdateGridCardTokenPolicy(GridCardTokenPolicyUpdateRequest request);
}
