/*
 * Deletes the role described by a RoleDeletionRequest.
 */
using ApplicationCore.Requests;

namespace ApplicationCore.Interfaces;

public interface IRoleService
{
    Task DeleteRole(RoleDeletionRequest roleDeletionRequest);
}
