/*
 * Turns a user's group memberships in an external directory into a permission list, and manages
 * which local roles a group carries. GeneratePermissionListFromGroupMembership loads the groups
 * recorded for an identity source, asks the matching directory service which of them the user
 * belongs to, and flattens those groups' role permissions. AssignRoleToGroup and
 * UnassignRoleFromGroup load a group with its roles, run an access check, change the role
 * collection and save the group. ImportGroup looks a group up in the directory, builds a local
 * record from it and stores it after the same kind of check.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Specifications;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ApplicationCore.Services
{
  public class GroupService : IGroupService
  {
    private readonly IAzureADService _azureADService;
    private readonly IAsyncRepository<IdentitySource> _asyncIdentitySourceRepository;
    private readonly IAsyncRepository<Group> _asyncGroupRepository;
    private readonly IAsyncRepository<Role> _asyncRoleRepository;
    private readonly IOktaService _oktaService;
    
    public GroupService(
        IAzureADService azureADService,
        IAsyncRepository<IdentitySource> asyncIdentitySourceRepository,
        IAsyncRepository<Group> asyncGroupRepository,
        IAsyncRepository<Role> asyncRoleRepository, 
        IOktaService oktaService)
    {
      _azureADService = azureADService;
      _asyncIdentitySourceRepository = asyncIdentitySourceRepository;
      _asyncGroupRepository = asyncGroupRepository;
      _asyncRoleRepository = asyncRoleRepository;
      _oktaService = oktaService;
    }

    /// <summary>
    /// The identity source's concrete type picks the directory; a source of any other type,
    /// including a null result from the lookup, reaches the default branch and throws
    /// NotImplementedException.
    /// </summary>
    public async Task<List<Permission>> GeneratePermissionListFromGroupMembership(int identitySourceId, string uuid)
    {
      var userPemissions = new List<Permission>();

      var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(identitySourceId);

      var idsByIdentitySourceIdSpec = new GroupWithPermissionsByIdentitySourceIdSpecification(identitySourceId);

      var groups = await _asyncGroupRepository.ListAsync(idsByIdentitySourceIdSpec);
      // Only groups with at least one role are sent for checking, since a group with no roles adds
      // no permissions.
      var groupMembershipExternalIdsToCheck = groups.Where(x => x.Roles.Count > 0).Select(x => x.ExternalId).ToList();
      var userGroupMembershipExternalIds = new List<string>();

      
        switch (identitySource)
        {
          case AzureAdIdentitySource azureAdIdentitySource:
            {
              userGroupMembershipExternalIds.AddRange(await _azureADService.CheckAzureUserGroupMembership(azureAdIdentitySource, uuid, groupMembershipExternalIdsToCheck));
              break;
            }
          case OktaIdentitySource oktaIdentitySource:
            { 
              var userGroups = await _oktaService.GetOktaUserGroups(oktaIdentitySource, uuid);
              // The Okta call returns all of the user's groups, so they are filtered here to the
              // external IDs of local groups that carry roles.
              userGroupMembershipExternalIds.AddRange(userGroups.Where(oug => groupMembershipExternalIdsToCheck.Any(x => x == oug.Id)).Select(x => x.Id));
              break;
            }
          default:
              throw new NotImplementedException();
        }
     

      // Permissions are appended per role with no merging, so repeats survive: membership in group
      // A with a role holding P1 and P2 and in group B with a role holding P2 yields P1, P2, P2.
      foreach (var groupExternalId in userGroupMembershipExternalIds)
      {
        // First matches on ExternalId, so if two local groups share one, only the first group's
        // roles are counted.
        userPemissions.AddRange(groups.First(x => x.ExternalId == groupExternalId).Roles.SelectMany(x => x.Permissions));
      }

      return userPemissions;
    }

    public async Task AssignRoleToGroup(GroupRoleAssignmentRequest groupRoleAssignmentByGroupIdRequest)
    {
      var groupWithRolesSpec = new GroupWithRolesByGroupIdSpecification(groupRoleAssignmentByGroupIdRequest.GroupId);
      var group = await _asyncGroupRepository.FirstAsync(groupWithRolesSpec);

      // The access check runs against the loaded group before the role is fetched, so a refused
      // caller gets AuthorizationException and nothing further is read or saved.
      var canAccess = await PermissionsHelper.CanUserOperateResource(groupRoleAssignmentByGroupIdRequest.PermissionsClaimValue, group, "ARO");

      if (!canAccess)
      {
        throw new AuthorizationException("You are not authorized to manage roles for this group");
      }

      var roleToAssign = await _asyncRoleRepository.GetByIdAsync(groupRoleAssignmentByGroupIdRequest.RoleId);

      // A role already on the group is rejected with ArgumentException and the group is not saved;
      // otherwise the role is added and the whole group is written back.
      if (!group.Roles.Any(x => x.RoleId == roleToAssign.RoleId))
      {
        group.Roles.Add(roleToAssign);
      }
      else
      {
        throw new ArgumentException("Group already assinged to user!");
      }

      await _asyncGroupRepository.UpdateAsync(group);
    }

    public async Task UnassignRoleFromGroup(GroupRoleUnassignmentRequest groupRoleUnassignmentRequest)
    {
      var groupWithRolesSpec = new GroupWithRolesByGroupIdSpecification(groupRoleUnassignmentRequest.GroupId);
      var group = await _asyncGroupRepository.FirstAsync(groupWithRolesSpec);

      var canAccess = await PermissionsHelper.CanUserOperateResource(groupRoleUnassignmentRequest.PermissionsClaimValue, group, "URO");

      if (!canAccess)
      {
        throw new AuthorizationException("You are not authorized to manage roles for this group");
      }

      // First throws InvalidOperationException when the role is not on the group, so unassigning a
      // role the group lacks fails before any update.
      group.Roles.Remove(group.Roles.First(x => x.RoleId == groupRoleUnassignmentRequest.RoleId));

      await _asyncGroupRepository.UpdateAsync(group);
    }

    public async Task ImportGroup(ImportGroupRequest importGroupRequest)
    {
      var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(importGroupRequest.IdentitySourceId);

      switch (identitySource)
      {
        case AzureAdIdentitySource azureIdentitySource:
          {
            var existing = await _azureADService.GetGroup(azureIdentitySource, importGroupRequest.GroupExternalId);

            if (existing == null)
              throw new ArgumentException("Group not found in User Directory. Unable to proceed with import.");

            // The group is built in memory first so the access check can be made against the
            // record that would be stored; it is only added if the check passes.
            var group = new Group()
            {
              IdentitySourceId = importGroupRequest.IdentitySourceId,
              Name = existing.DisplayName,
              ExternalId = existing.Id,
              OrgId = identitySource.OrgId
            };

            var canAccess = await PermissionsHelper.CanUserOperateResource(importGroupRequest.PermissionsClaimValue, group, "IGR");

            if (!canAccess)
            {
              throw new AuthorizationException("You are not authorized to import groups from this User Directory!");
            }

            await _asyncGroupRepository.AddAsync(group);

            break;
          }
        case OktaIdentitySource oktaIdentitySource:
          {
            // Same flow as the Azure branch, except the name comes from the Okta group's profile.
            var existingGroup = await _oktaService.GetOktaGroup(oktaIdentitySource, importGroupRequest.GroupExternalId);

            if (existingGroup == null)
              throw new ArgumentException("Group not found in User Directory. Unable to proceed with import.");

            var group = new Group()
            {
              IdentitySourceId = importGroupRequest.IdentitySourceId,
              Name = existingGroup.Profile.Name,
              ExternalId = existingGroup.Id,
              OrgId = identitySource.OrgId
            };

            var canAccess = await PermissionsHelper.CanUserOperateResource(importGroupRequest.PermissionsClaimValue, group, "IGR");

            if (!canAccess)
            {
              throw new AuthorizationException("You are not authorized to import groups from this User Directory!");
            }

            await _asyncGroupRepository.AddAsync(group);

            break;
          }
        default:
            throw new NotImplementedException();
      }
    }
  }
}
