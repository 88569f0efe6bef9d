/*
 * Lets an object report its type, id and organisation id as strings, and say whether it falls
 * within a list of permission scopes.
 */
using ApplicationCore.Authorization;

namespace ApplicationCore.Interfaces;

public interface IObjectAuthPropertyCheck
{
    string GetAuthObjectType();
    string GetAuthObjectId();
    string GetAuthObjectOrgId();
    Task<bool> IsObjectWithinPermissionScope(List<PermissionScope> permissionScopes);
}
