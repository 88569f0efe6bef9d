/*
 * Builds a user's Permission list from group membership using an identity source id and uuid. It
 * also assigns and unassigns roles on groups and imports groups, each from a request object.
 */
using ApplicationCore.Entities;
using ApplicationCore.Requests;

namespace ApplicationCore.Interfaces;

public interface IGroupService
{
    Task<List<Permission>> GeneratePermissionListFromGroupMembership(int identitySourceId, string uuid);
    Task AssignRoleToGroup(GroupRoleAssignmentRequest groupRoleAssignmentByGroupIdRequest);
    Task UnassignRoleFromGroup(GroupRoleUnassignmentRequest groupRoleUnassignmentRequest);
    Task ImportGroup(ImportGroupRequest importGroupRequest);
}
