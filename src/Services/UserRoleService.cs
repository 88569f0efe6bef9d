/*
 * Assigns roles to and removes roles from local User records, addressing the user by UPN or
 * external UUID within an identity source, or by internal user id within an organisation. Each
 * operation checks the caller's permissions claim against the organisation that owns the target
 * before any write, using "ARO" to assign and "URO" to remove. Assigning by UPN or UUID provisions
 * a missing user from Azure AD or Okta respectively, and links a missing identity for an existing
 * user, before adding the role and saving. Default users are refused everywhere except when a user
 * is newly provisioned, and a duplicate role throws ArgumentException.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Specifications;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ApplicationCore.Services
{
    public class UserRoleService : IUserRoleService
    {
        private readonly IAsyncRepository<User> _asyncUserRepository;
        private readonly IAsyncRepository<UserIdentity> _asyncUserIdentityRepository;
        private readonly IAsyncRepository<Role> _asyncRoleRepository;
        private readonly IAsyncRepository<IdentitySource> _asyncIdentitySourceRepository;
        private readonly IAzureADService _azureADService;
        private readonly IOktaService _oktaService;

        public UserRoleService(
             IAsyncRepository<User> asyncUserRepository,
             IAsyncRepository<UserIdentity> asyncUserIdentityRepository,
             IAsyncRepository<Role> asyncRoleRepository,
             IAsyncRepository<IdentitySource> asyncIdentitySourceRepository,
             IAzureADService azureADService,
             IOktaService oktaService
        )
        {
            _asyncUserRepository = asyncUserRepository;
            _asyncUserIdentityRepository = asyncUserIdentityRepository;
            _asyncRoleRepository = asyncRoleRepository;
            _asyncIdentitySourceRepository = asyncIdentitySourceRepository;
            _azureADService = azureADService;
            _oktaService = oktaService;
        }

        /// <summary>
        /// Assigns a role to the user with the given UPN in an Azure AD identity source, creating
        /// the local user or its identity link from Azure AD when missing.
        /// </summary>
        public async Task AssignRoleToUserByUpn(UserRoleAssignmentByUpnRequest userRoleAssignmentByUpnRequest)
        {
            var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(userRoleAssignmentByUpnRequest.IdentitySourceId);

            // Authorisation uses the org of the identity source named in the request, so the
            // caller needs "ARO" rights there even when the user doesn't exist locally yet.
            if (!PermissionsHelper.CanUserOperateUserResource(userRoleAssignmentByUpnRequest.PermissionsClaimValue, identitySource.OrgId, "ARO"))
            {
                throw new AuthorizationException("You are not authrorized to assign roles to users in this User Directory");
            }

            var spec = new UserByUpnAndIdentitySourceIdWithRolesSpecification(identitySource.IdentitySourceId, userRoleAssignmentByUpnRequest.Upn, true);
            var user = await _asyncUserRepository.FirstOrDefaultAsync(spec);
            if (user == null)
            {
                // Only Azure AD sources can provision a user by UPN. Any other source type throws
                // NotImplementedException before anything is written.
                switch (identitySource)
                {
                    case AzureAdIdentitySource ais:
                        var adUser = await _azureADService.GetUserFromAzureAD(identitySource as AzureAdIdentitySource, userRoleAssignmentByUpnRequest.Upn);
                        // The new user records the source's store operator display name and UPN,
                        // as passed to CreateUserFromAdUser.
                        user = adUser.CreateUserFromAdUser(ais.StoreOperatorDisplayName, ais.StoreOperatorUpn);
                        break;
                    default:
                        throw new NotImplementedException();
                }
                // Added before the role is attached. The role itself is saved by the UpdateAsync
                // call at the end.
                await _asyncUserRepository.AddAsync(user);
            }
            else
            {
                // Existing default users cannot receive roles. This check is not reached for a
                // freshly provisioned user.
                if (user.DefaultUser)
                {
                    throw new ArgumentException("Assigning role to default user is not allowed!");
                }
                // The UPN is compared case-insensitively via ToLower, and only identities from the
                // requested source count. A user found by the spec may therefore still need a link
                // for this exact UPN and source.
                var userIdentity = user.UserIdentities.Where(x => x.UserPrincipalName.ToLower() == userRoleAssignmentByUpnRequest.Upn.ToLower() && x.IdentitySourceId == userRoleAssignmentByUpnRequest.IdentitySourceId).FirstOrDefault();
                if (userIdentity == null)
                {
                    switch (identitySource)
                    {
                        case AzureAdIdentitySource:
                            userIdentity = (await _azureADService.GetUserFromAzureAD(identitySource as AzureAdIdentitySource, userRoleAssignmentByUpnRequest.Upn)).CreateUserIdentityFromAdUser();
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                    // The new identity is tied to the existing user by UserId before it is stored.
                    userIdentity.UserId = user.UserId;
                    await _asyncUserIdentityRepository.AddAsync(userIdentity);
                }
            }

            var role = await _asyncRoleRepository.GetByIdAsync(userRoleAssignmentByUpnRequest.RoleId);
            // Roles may be null on a newly created user, so a fresh list is made; otherwise a
            // RoleId is added only once. Example: a user holding roles 3 and 7 gets RoleId 5
            // added, while RoleId 7 throws ArgumentException.
            if (user.Roles == null)
            {
                user.Roles = new System.Collections.Generic.List<Role> { role };
            }
            else if (!user.Roles.Any(x => x.RoleId == role.RoleId))
            {
                user.Roles.Add(role);
            }
            else
            {
                throw new ArgumentException("Role already assinged to user!");
            }
            await _asyncUserRepository.UpdateAsync(user);
        }
        /// <summary>
        /// Follows the same flow as AssignRoleToUserByUpn, but the user is matched by external UUID
        /// and only Okta sources can provision or link the user.
        /// </summary>
        public async Task AssignRoleToUserByUuid(UserRoleAssignmentByUuidRequest userRoleAssignmentByUuidRequest)
        {
            var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(userRoleAssignmentByUuidRequest.IdentitySourceId);

            if (!PermissionsHelper.CanUserOperateUserResource(userRoleAssignmentByUuidRequest.PermissionsClaimValue, identitySource.OrgId, "ARO"))
            {
                throw new AuthorizationException("You are not authrorized to assign roles to users in this User Directory");
            }

            var spec = new UserByUuidAndIdentitySourceIdWithRolesSpecification(identitySource.IdentitySourceId, userRoleAssignmentByUuidRequest.Uuid, true);
            var user = await _asyncUserRepository.FirstOrDefaultAsync(spec);
            if (user == null)
            {
                switch (identitySource)
                {
                    case OktaIdentitySource ois:
                        var oktaUser = await _oktaService.GetOktaUser(identitySource as OktaIdentitySource, userRoleAssignmentByUuidRequest.Uuid);
                        // A UUID unknown to Okta throws here, before any local user is created.
                        if (oktaUser == null)
                        {
                            throw new ArgumentException("User not found in Okta");
                        }
                        user = oktaUser.CreateUserFromOktaUser(ois.StoreOperatorUpn);
                        break;
                    default:
                        throw new NotImplementedException();
                }
                await _asyncUserRepository.AddAsync(user);
            }
            else
            {
                if (user.DefaultUser)
                {
                    throw new ArgumentException("Assigning role to default user is not allowed!");
                }
                // The UUID is compared exactly, with no case folding, unlike the UPN comparison in
                // AssignRoleToUserByUpn.
                var userIdentity = user.UserIdentities.Where(x => x.IdentityUUID == userRoleAssignmentByUuidRequest.Uuid && x.IdentitySourceId == userRoleAssignmentByUuidRequest.IdentitySourceId).FirstOrDefault();
                if (userIdentity == null)
                {
                    switch (identitySource)
                    {
                        case OktaIdentitySource:
                            // Okta is queried for the same UUID to build the identity link. A
                            // missing Okta user throws instead of linking.
                            var oktaUser = await _oktaService.GetOktaUser(identitySource as OktaIdentitySource, userRoleAssignmentByUuidRequest.Uuid);
                            if (oktaUser == null)
                            {
                                throw new ArgumentException("User not found in Okta");
                            }
                            userIdentity = oktaUser.CreateUserIdentityFromOktaUser();
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                    userIdentity.UserId = user.UserId;
                    await _asyncUserIdentityRepository.AddAsync(userIdentity);
                }
            }

            var role = await _asyncRoleRepository.GetByIdAsync(userRoleAssignmentByUuidRequest.RoleId);

            // Applies the same rule as the UPN path: null Roles gets a new list, and a RoleId the
            // user already holds throws.
            if (user.Roles == null)
            {
                user.Roles = new System.Collections.Generic.List<Role> { role };
            }
            else if (!user.Roles.Any(x => x.RoleId == role.RoleId))
            {
                user.Roles.Add(role);
            }
            else
            {
                throw new ArgumentException("Role already assinged to user!");
            }
            await _asyncUserRepository.UpdateAsync(user);
        }
        /// <summary>
        /// Assigns a role to a user addressed by org and internal user id. No identity provider is
        /// contacted and no user is created.
        /// </summary>
        public async Task AssignRoleToUserByUserId(UserRoleAssignmentByUserIdRequest userRoleAssignmentByUserIdRequest)
        {
            var spec = new UserByOrgIdAndUserIdWithRolesSpecification(userRoleAssignmentByUserIdRequest.OrgId, userRoleAssignmentByUserIdRequest.UserId);
            var user = await _asyncUserRepository.FirstOrDefaultAsync(spec);

            // Permission is checked against the loaded user's OrgId, so the user must exist for
            // this line to run.
            if (!PermissionsHelper.CanUserOperateUserResource(userRoleAssignmentByUserIdRequest.PermissionsClaimValue, user.OrgId, "ARO"))
            {
                throw new AuthorizationException("You are not authroized to assign a role to this user");
            }

            if (user.DefaultUser)
            {
                throw new ArgumentException("Assigning role to default user is not allowed!");
            }


            var role = await _asyncRoleRepository.GetByIdAsync(userRoleAssignmentByUserIdRequest.RoleId);
            // Roles is read without a null branch here, so the specification must load it. A role
            // the user already holds throws.
            if (!user.Roles.Any(x => x.RoleId == role.RoleId))
            {
                user.Roles.Add(role);
            }
            else
            {
                throw new ArgumentException("Role already assinged to user!");
            }
            await _asyncUserRepository.UpdateAsync(user);
        }

        /// <summary>
        /// Removes a role from the user with this UPN in the identity source. Permission is checked
        /// with "URO" against the user's own org, not the source's org.
        /// </summary>
        public async Task UnassignRoleFromUserByUpn(UserRoleUnassignmentByUpnRequest userRoleUnassignmentByUpnRequest)
        {
            var spec = new UserByUpnAndIdentitySourceIdWithRolesSpecification(userRoleUnassignmentByUpnRequest.IdentitySourceId, userRoleUnassignmentByUpnRequest.Upn, false);
            var user = await _asyncUserRepository.SingleAsync(spec);

            if (!PermissionsHelper.CanUserOperateUserResource(userRoleUnassignmentByUpnRequest.PermissionsClaimValue, user.OrgId, "URO"))
            {
                throw new AuthorizationException("You are not authorized to unassign roles from users in this User Directory");
            }

            if (user.DefaultUser)
            {
                throw new ArgumentException("Unassigning role from default user is not allowed!");
            }

            // First throws InvalidOperationException when the user doesn't hold the role, so
            // removing an absent role fails rather than doing nothing.
            user.Roles.Remove(user.Roles.First(x => x.RoleId == userRoleUnassignmentByUpnRequest.RoleId));

            await _asyncUserRepository.UpdateAsync(user);
        }

        /// <summary>
        /// Works like UnassignRoleFromUserByUpn, with the user matched by external UUID.
        /// </summary>
        public async Task UnassignRoleFromUserByUuid(UserRoleUnassignmentByUuidRequest userRoleUnassignmentByUuidRequest)
        {
            var spec = new UserByUuidAndIdentitySourceIdWithRolesSpecification(userRoleUnassignmentByUuidRequest.IdentitySourceId, userRoleUnassignmentByUuidRequest.Uuid, false);
            var user = await _asyncUserRepository.FirstOrDefaultAsync(spec);

            if (!PermissionsHelper.CanUserOperateUserResource(userRoleUnassignmentByUuidRequest.PermissionsClaimValue, user.OrgId, "URO"))
            {
                throw new AuthorizationException("You are not authrorized to assign roles to users in this User Directory");
            }

            if (user.DefaultUser)
            {
                throw new ArgumentException("Unassigning role from default user is not allowed!");
            }

            // As in the UPN variant, a RoleId the user lacks makes First throw before anything is
            // saved.
            user.Roles.Remove(user.Roles.First(x => x.RoleId == userRoleUnassignmentByUuidRequest.RoleId));

            await _asyncUserRepository.UpdateAsync(user);
        }

        /// <summary>
        /// Removes a role from a user addressed by org and internal user id. Default users are
        /// refused after the permission check.
        /// </summary>
        public async Task UnassignRoleFromUserByUserId(UserRoleUnassignmentByUserIdRequest userRoleUnassignmentByUserIdRequest)
        {
            var spec = new UserByOrgIdAndUserIdWithRolesSpecification(userRoleUnassignmentByUserIdRequest.OrgId, userRoleUnassignmentByUserIdRequest.UserId);
            var user = await _asyncUserRepository.FirstOrDefaultAsync(spec);

            if (!PermissionsHelper.CanUserOperateUserResource(userRoleUnassignmentByUserIdRequest.PermissionsClaimValue, user.OrgId, "URO"))
            {
                throw new AuthorizationException("You are not authroized to unassign roles from this user");
            }

            if (user.DefaultUser)
            {
                throw new ArgumentException("Unassigning role from default user is not allowed!");
            }

            // Roles must contain this RoleId; otherwise First throws InvalidOperationException and
            // UpdateAsync is never called.
            user.Roles.Remove(user.Roles.First(x => x.RoleId == userRoleUnassignmentByUserIdRequest.RoleId));

            await _asyncUserRepository.UpdateAsync(user);
        }
    }
}
