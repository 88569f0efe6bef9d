/*
 * Assigns roles to users and removes them. Users are identified by UPN, user id or UUID, and each
 * of these three has both an assign and an unassign method that takes its own request type.
 */
using ApplicationCore.Requests;

namespace ApplicationCore.Interfaces;

public interface IUserRoleService
{
    Task AssignRoleToUserByUpn(UserRoleAssignmentByUpnRequest userRoleAssignmentByUpnRequest);
    Task UnassignRoleFromUserByUpn(UserRoleUnassignmentByUpnRequest userRoleUnassignmentByUpnRequest);
    Task UnassignRoleFromUserByUserId(UserRoleUnassignmentByUserIdRequest userRoleUnassignmentByUserIdRequest);
    Task AssignRoleToUserByUserId(UserRoleAssignmentByUserIdRequest userRoleAssignmentByUserIdRequest);
    Task AssignRoleToUserByUuid(UserRoleAssignmentByUuidRequest userRoleAssignmentByUuidRequest);
    Task UnassignRoleFromUserByUuid(UserRoleUnassignmentByUuidRequest userRoleUnassignmentByUuidRequest);
}
