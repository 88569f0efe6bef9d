/*
 * Evaluates which conditional access policy governs a user's sign-in to an application, and
 * creates or updates those policies. ProcessAccessRequest gathers candidate policies in tiers:
 * directly assigned, group-based, all-users for the application, then the organisation's system
 * policy. It stops at the first tier that yields an enabled policy, then returns a blocking policy
 * or the one with the longest authentication workflow. Group membership is resolved through the
 * Azure AD service before any policy is chosen. The create and update methods validate in the same
 * order (permissions, system-policy uniqueness, workflow, applications, users, groups), require
 * every referenced entity to share the policy's organisation, and write to the repository only
 * after every check has passed.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;

namespace ApplicationCore.Services
{
    /// <summary>
    /// Keeps no state beyond the injected repositories and the Azure AD service, so calls do not
    /// depend on each other's order.
    /// </summary>
    public class ConditionalAccessService : IConditionalAccessService
    {
        private readonly IAsyncRepository<ConditionalAccessPolicy> _asyncConditionalAccessPolicyRepository;
        private readonly IAsyncRepository<IdentitySource> _asyncIdentitySourceRepository;
        private readonly IAzureADService _azureADService;
        private readonly IAsyncRepository<AuthenticationWorkflow> _asyncAuthenticationWorkflowRepository;
        private readonly IAsyncRepository<Application> _asyncApplicationRepository;
        private readonly IAsyncRepository<User> _asyncUserRepository;

        public ConditionalAccessService(IAsyncRepository<ConditionalAccessPolicy> asyncConditionalAccessPolicyRepository,
            IAsyncRepository<IdentitySource> asyncIdentitySourceRepository,
            IAzureADService azureADService,
            IAsyncRepository<AuthenticationWorkflow> asyncAuthenticationWorkflowRepository,
            IAsyncRepository<Application> asyncApplicationRepository,
            IAsyncRepository<User> asyncUserRepository)
        {
            _asyncConditionalAccessPolicyRepository = asyncConditionalAccessPolicyRepository;
            _asyncIdentitySourceRepository = asyncIdentitySourceRepository;
            _azureADService = azureADService;
            _asyncAuthenticationWorkflowRepository = asyncAuthenticationWorkflowRepository;
            _asyncApplicationRepository = asyncApplicationRepository;
            _asyncUserRepository = asyncUserRepository;
        }

        /// <summary>
        /// Narrows the candidate policies tier by tier, moving to the next tier only while no
        /// enabled policy has been collected. It then settles the outcome: an enabled Blocked
        /// policy wins, otherwise the enabled policy whose workflow has the most steps is used.
        /// </summary>
        public async Task<ConditionalAccessResult> ProcessAccessRequest(ConditionalAccessRequest request)
        {
            // Both candidate lists come from specifications built from the same four values: org,
            // application, identity source and user uuid.
            var directlyAssignedPolicies = await _asyncConditionalAccessPolicyRepository.ListAsync(new ConditionalAccessPolicyDirectlyAssignedToUserSpecification(request.AuthenticationUser.OrgId, request.ApplicationId, request.AuthenticationUser.IdentitySourceId, request.AuthenticationUser.Uuid));
            var potentiallyAssignedPolicies = await _asyncConditionalAccessPolicyRepository.ListAsync(new ConditionalAccessPolicyPotentiallyAssignedSpecification(request.AuthenticationUser.OrgId, request.ApplicationId, request.AuthenticationUser.IdentitySourceId, request.AuthenticationUser.Uuid));

            // From the direct policies only excluded groups matter, because membership there can
            // only remove a policy. For example, a direct policy with groups G1 (include) and G2
            // (exclude) contributes only G2.
            var groupIdsToCheck = directlyAssignedPolicies.SelectMany(x => x.GroupAssignments).Where(x => x.Exclude).Select(x => x.Identifier).ToList();
            // From the potential policies every group matters, included and excluded, since both
            // decide whether the policy applies. Ids may repeat across policies.
            groupIdsToCheck.AddRange(potentiallyAssignedPolicies.SelectMany(x => x.GroupAssignments).Select(x => x.Identifier).ToList());

            // The identity source is loaded even when no group check follows.
            var identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(request.AuthenticationUser.IdentitySourceId);
            Dictionary<string, bool>? groupMembershipCheckResult = null;
            // When no group ids were collected the dictionary stays null. The later lambdas that
            // index it run only over group assignments, and any such assignment would have put an
            // id into this list, so they are never reached with a null dictionary.
            if (groupIdsToCheck.Count > 0)
            {
                if (identitySource is AzureAdIdentitySource azureAdIdentitySource)
                {
                    // Membership is checked by UPN, so the authenticating user is expected to
                    // carry one when an Azure AD source is involved.
                    groupMembershipCheckResult = await _azureADService.CheckUserGroupMemberships(azureAdIdentitySource, request.AuthenticationUser.Upn!, groupIdsToCheck);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }

            // Direct policies without group assignments apply with no further check.
            var policiesToApply = new List<ConditionalAccessPolicy>();
            foreach (var policy in directlyAssignedPolicies.Where(x => x.GroupAssignments.Any() == false))
            {
                policiesToApply.Add(policy);
            }
            // Direct policies with groups are kept unless the user belongs to an excluded group.
            // For example, with G2 excluded and a result of {G2: true}, the policy is dropped.
            // With {G2: false}, or no G2 key at all, it is kept.
            foreach (var policy in directlyAssignedPolicies.Where(x => x.GroupAssignments.Any()))
            {
                // If the policy has group assignments, skip it when the user is in any of the excluded groups
                if (policy.GroupAssignments.Where(x => x.Exclude).Any(x => groupMembershipCheckResult!.ContainsKey(x.Identifier) && groupMembershipCheckResult[x.Identifier]) == false)
                {
                    policiesToApply.Add(policy);
                }
            }

            // Only enabled policies stop the fallback. A list holding just disabled policies still
            // moves on to the next tier, and the disabled entries are ignored by every later
            // filter.
            if (policiesToApply.Where(x => x.Status == PolicyStatus.Enabled).Count() == 0)
            {
                foreach (var policy in potentiallyAssignedPolicies)
                {
                    // A potential policy needs a true membership in at least one included group. A
                    // group missing from the result dictionary counts as non-membership, so a
                    // policy with only excluded groups is never added here.
                    if (policy.GroupAssignments.Where(x => x.Exclude == false).Any(x => groupMembershipCheckResult!.ContainsKey(x.Identifier) && groupMembershipCheckResult[x.Identifier]))
                    {
                        // The user is in an included group, skip the policy when the user is also in any of the excluded groups
                        if (policy.GroupAssignments.Where(x => x.Exclude).Any(x => groupMembershipCheckResult!.ContainsKey(x.Identifier) && groupMembershipCheckResult[x.Identifier]) == false)
                        {
                            policiesToApply.Add(policy);
                        }
                    }
                }
            }

            if (policiesToApply.Where(x => x.Status == PolicyStatus.Enabled).Count() == 0)
            {
                // Third tier: policies covering all users of this application, added as returned,
                // with no group evaluation.
                policiesToApply.AddRange(await _asyncConditionalAccessPolicyRepository.ListAsync(new ConditionalAccessPolicyAllUsersByApplicationSpecification(request.ApplicationId)));
            }

            if (policiesToApply.Where(x => x.Status == PolicyStatus.Enabled).Count() == 0)
            {
                // Last tier: the organisation's system policy, used only if it exists and is
                // enabled.
                var systemPolicy = await _asyncConditionalAccessPolicyRepository.FirstOrDefaultAsync(new ConditionalAccessSystemPolicySpecification(request.AuthenticationUser.OrgId));
                if (systemPolicy != null && systemPolicy.Status == PolicyStatus.Enabled)
                {
                    policiesToApply.Add(systemPolicy);
                }
                else
                {
                    // With no enabled policy in any tier, access is blocked by default, reported
                    // under a fixed name rather than a real policy name.
                    return new ConditionalAccessResult
                    {
                        ConditionalAccessPolicyName = "No Conditional Access Policy",
                        Assessment = ConditionalAccessPolicyAssessment.Blocked
                    };
                }
            }

            // Any enabled Blocked policy overrides every other collected policy. Its name is taken
            // from the first match in list order, which follows tier and insertion order.
            if (policiesToApply.Any(x => x.Status == PolicyStatus.Enabled && x.Assessment == ConditionalAccessPolicyAssessment.Blocked))
            {
                // If any of the policies are blocked, return a blocked assessment
                return new ConditionalAccessResult
                {
                    ConditionalAccessPolicyName = policiesToApply.First(x => x.Status == PolicyStatus.Enabled && x.Assessment == ConditionalAccessPolicyAssessment.Blocked).Name,
                    Assessment = ConditionalAccessPolicyAssessment.Blocked
                };
            }

            // Picks the enabled policy with the most workflow steps, counting a missing workflow
            // as zero. For example, A with 2 steps and B with 3 gives B. OrderByDescending is
            // stable, so on a tie the earlier policy in the list wins.
            var policyToApply = policiesToApply.Where(x => x.Status == PolicyStatus.Enabled).OrderByDescending(x => x.AuthenticationWorkflow != null ? x.AuthenticationWorkflow.AuthenticationWorkflowSteps.Count : 0).First();
            // A policy that requires MFA but has an empty workflow produces a block with no policy
            // name attached.
            if (policyToApply.Assessment == ConditionalAccessPolicyAssessment.MfaRequired && policyToApply.AuthenticationWorkflow!.AuthenticationWorkflowSteps.Count == 0)
            {
                // If the policy requires MFA but has no MFA steps, return a blocked assessment
                return new ConditionalAccessResult
                {
                    Assessment = ConditionalAccessPolicyAssessment.Blocked
                };
            }

            // WorkflowName is null when the chosen policy has no workflow, for example an Allowed
            // assessment.
            return new ConditionalAccessResult
            {
                Assessment = policyToApply.Assessment,
                AuthenticationWorkflow = policyToApply.AuthenticationWorkflow,
                ConditionalAccessPolicyName = policyToApply.Name,
                WorkflowName = policyToApply.AuthenticationWorkflow?.Name
            };
        }

        /// <summary>
        /// Loads the policy with its applications and assignments, checks it, overwrites its
        /// fields, rebuilds all of its links from the request, and saves. Any exception leaves
        /// UpdateAsync uncalled.
        /// </summary>
        public async Task UpdateConditionalAccessPolicy(ConditionalAccessPolicyUpdateRequest request)
        {
            var policy = await _asyncConditionalAccessPolicyRepository.FirstOrDefaultAsync(new ConditionalAccessPolicyWithApplicationsAndAssignmentsByPolicySpecification(request.PolicyId));

            if (policy == null)
            {
                throw new ArgumentException("Policy not found");
            }

            // "UP" is the operation code passed to the permission check on this specific policy.
            if (await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, policy, "UP") == false)
            {
                throw new AuthorizationException("You are not authorized to update this policy");
            }

            // The uniqueness check runs only when the policy is becoming all-users and
            // all-applications. If it already was both, the existing system policy may be this
            // very policy, so no check is needed.
            if (request.AllApplications && request.AllUsers)
            {
                if (!policy.AllUsers || !policy.AllApplications)
                {
                    var existingSystemPolicy = await _asyncConditionalAccessPolicyRepository.FirstOrDefaultAsync(new ConditionalAccessSystemPolicySpecification(policy.OrgId));
                    if (existingSystemPolicy != null)
                    {
                        throw new ArgumentException("A System Policy (" + existingSystemPolicy.Name + ") with All Applications and All Users set to true already exists");
                    }
                }
            }

            // Scalar fields are overwritten before the workflow and assignment checks below, so a
            // later exception leaves the loaded entity already modified in memory.
            policy.Name = request.Name;
            policy.Description = request.Description;
            policy.Assessment = request.Assessment!; // Validation in Request handles this.
            policy.Status = request.PolicyStatus;
            policy.AllUsers = request.AllUsers;
            policy.AllApplications = request.AllApplications;

            // An MFA policy needs an existing workflow from the same org. Any other assessment
            // detaches the workflow, clearing both the navigation and the foreign key.
            if (request.Assessment == ConditionalAccessPolicyAssessment.MfaRequired)
            {
                if (request.AuthenticationWorkflowId == null)
                {
                    throw new ArgumentException("Authentication workflow must be set if assessment is set to MFA Required");
                }

                var workflow = await _asyncAuthenticationWorkflowRepository.GetByIdAsync((int)request.AuthenticationWorkflowId);
                if (workflow == null)
                {
                    throw new ArgumentException("Authentication workflow not found");
                }
                if (workflow!.OrgId != policy.OrgId)
                {
                    throw new AuthorizationException("You are not authorized to assign a policy to this Authentication Workflow");
                }

                policy.AuthenticationWorkflow = workflow;
                policy.AuthenticationWorkflowId = workflow.AuthenticationWorkflowId;
            }
            else
            {
                policy.AuthenticationWorkflow = null;
                policy.AuthenticationWorkflowId = null;
            }

            // Applications are replaced wholesale. When AllApplications is true the list is left
            // empty rather than filled.
            policy.Applications.Clear();
            if (!request.AllApplications)
            {
                // Each application must exist and belong to the policy's org. The first failure
                // aborts the whole update.
                foreach (var applicationId in request.AssignedApplicationIds!)
                {
                    var application = await _asyncApplicationRepository.GetByIdAsync(applicationId);

                    if (application == null)
                    {
                        throw new ArgumentException($"Application with ID {applicationId} not found");
                    }
                    if (application!.OrgId != policy.OrgId)
                    {
                        throw new AuthorizationException("You are not authorized to assign a policy to one or more of the selected Applications");
                    }

                    policy.Applications.Add(application);
                }
            }

            // User and group assignments are rebuilt from scratch. With AllUsers true both lists
            // stay empty.
            policy.UserAssignments.Clear();
            policy.GroupAssignments.Clear();
            if (!request.AllUsers)
            {
                // The dictionary is consulted before each identity source lookup, and a miss falls
                // back to the repository.
                var identitySourceById = new Dictionary<int, IdentitySource>();
                foreach (var userAssignment in request.UserAssignments!)
                {
                    if (!identitySourceById.TryGetValue(userAssignment.IdentitySourceId, out var identitySource))
                    {
                        identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(userAssignment.IdentitySourceId);
                    }

                    if (identitySource is AzureAdIdentitySource azureAdIdentitySource)
                    {
                        // Azure AD users are resolved live. A user not found is skipped silently
                        // instead of failing the update.
                        var azureUser = await _azureADService.GetUserFromAzureByIdV2(azureAdIdentitySource, userAssignment.Identifier);
                        if (azureUser == null)
                        {
                            continue; // Skip if user not found in Azure AD
                        }
                        if (azureUser.OrgId != policy.OrgId)
                        {
                            throw new AuthorizationException("You are not authorized to assign a policy to one or more of the selected Users");
                        }
                        policy.UserAssignments.Add(new ConditionalAccessPolicyUserAssignment
                        {
                            Exclude = userAssignment.Exclude,
                            Identifier = userAssignment.Identifier,
                            IdentitySourceId = userAssignment.IdentitySourceId
                        });
                    }
                    else if (identitySource is LocalIdentitySource)
                    {
                        // Local user identifiers are parsed as integer ids, so a non-numeric
                        // identifier throws a FormatException. A missing user yields a null OrgId,
                        // which fails the comparison and is reported as unauthorised.
                        if ((await _asyncUserRepository.GetByIdAsync(int.Parse(userAssignment.Identifier)))?.OrgId != policy.OrgId)
                        {
                            throw new AuthorizationException("You are not authorized to assign a policy to one or more selected Users");
                        }
                        policy.UserAssignments.Add(new ConditionalAccessPolicyUserAssignment
                        {
                            Exclude = userAssignment.Exclude,
                            Identifier = userAssignment.Identifier,
                            IdentitySourceId = userAssignment.IdentitySourceId
                        });
                    }
                    else
                    {
                        throw new NotImplementedException();
                    }
                }

                // Groups are only supported for Azure AD sources, and any other source type
                // throws.
                foreach (var groupAssignment in request.GroupAssignments!)
                {
                    if (!identitySourceById.TryGetValue(groupAssignment.IdentitySourceId, out var identitySource))
                    {
                        identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(groupAssignment.IdentitySourceId);
                    }

                    if (identitySource is AzureAdIdentitySource azureAdIdentitySource)
                    {
                        // A group that cannot be found is dropped without error. A group that is
                        // found must belong to the policy's org.
                        var azureGroup = await _azureADService.GetGroup(azureAdIdentitySource, groupAssignment.Identifier);
                        if (azureGroup != null)
                        {
                            if (azureGroup.OrgId != policy.OrgId)
                            {
                                throw new AuthorizationException("You are not authorized to assign a policy to one or more of the selected Groups");
                            }
                            policy.GroupAssignments.Add(new ConditionalAccessPolicyGroupAssignment
                            {
                                Exclude = groupAssignment.Exclude,
                                Identifier = groupAssignment.Identifier,
                                IdentitySourceId = groupAssignment.IdentitySourceId
                            });
                        }
                    }
                    else
                    {
                        throw new NotImplementedException();
                    }
                }
            }

            // Persists the policy only after every field, workflow and assignment check has
            // passed.
            await _asyncConditionalAccessPolicyRepository.UpdateAsync(policy);
        }

        /// <summary>
        /// Builds a new policy for request.OrgId using the same validation sequence as the update,
        /// then adds it to the repository.
        /// </summary>
        public async Task CreateConditionalAccessPolicy(ConditionalAccessPolicyCreateRequest request)
        {
            // "POL" is the resource code for the org-level create permission. Unlike the update,
            // this check is synchronous.
            if (PermissionsHelper.CanUserCreateTopLevelResourceOrInstallLicense(request.PermissionsClaimValue, request.OrgId, "POL") == false)
            {
                throw new AuthorizationException("You do not have the permissions required to create a policy");
            }

            // Any new all-users, all-applications policy collides with an existing system policy
            // for the org, since no existing policy can be the one being created.
            if (request.AllApplications && request.AllUsers)
            {
                var existingSystemPolicy = await _asyncConditionalAccessPolicyRepository.FirstOrDefaultAsync(new ConditionalAccessSystemPolicySpecification(request.OrgId));
                if (existingSystemPolicy != null)
                {
                    throw new ArgumentException("A System Policy (" + existingSystemPolicy.Name + ") with All Applications and All Users set to true already exists");
                }
            }

            // Status is passed to the constructor and also set in the initializer, both from
            // request.PolicyStatus.
            var conditionalAccessPolicy = new ConditionalAccessPolicy(request.OrgId, request.Name, request.Description, request.PolicyStatus)
            {
                AllApplications = request.AllApplications,
                AllUsers = request.AllUsers,
                Assessment = request.Assessment,
                Status = request.PolicyStatus
            };

            // Without MFA no workflow is attached, and the workflow properties keep whatever the
            // constructor set.
            if (request.Assessment == ConditionalAccessPolicyAssessment.MfaRequired)
            {
                if (request.AuthenticationWorkflowId == null)
                {
                    throw new ArgumentException("Authentication workflow must be set if assessment is set to MFA Required");
                }

                var workflow = await _asyncAuthenticationWorkflowRepository.GetByIdAsync((int)request.AuthenticationWorkflowId);
                if (workflow == null)
                {
                    throw new ArgumentException("Authentication workflow not found");
                }
                if (workflow!.OrgId != request.OrgId)
                {
                    throw new AuthorizationException("You are not authorized to assign a policy to this Authentication Workflow");
                }

                conditionalAccessPolicy.AuthenticationWorkflow = workflow;
                conditionalAccessPolicy.AuthenticationWorkflowId = workflow.AuthenticationWorkflowId;
            }

            // Collections are assigned fresh lists before filling, so the saved policy has empty
            // lists rather than whatever the constructor left.
            conditionalAccessPolicy.Applications = new List<Application>();
            if (!request.AllApplications)
            {
                foreach (var applicationId in request.AssignedApplicationIds!)
                {
                    var application = await _asyncApplicationRepository.GetByIdAsync(applicationId);

                    if (application == null)
                    {
                        throw new ArgumentException($"Application with ID {applicationId} not found");
                    }
                    if (application!.OrgId != request.OrgId)
                    {
                        throw new AuthorizationException("You are not authorized to assign a policy to one or more of the selected Applications");
                    }

                    conditionalAccessPolicy.Applications.Add(application);
                }
            }

            conditionalAccessPolicy.UserAssignments = new List<ConditionalAccessPolicyUserAssignment>();
            conditionalAccessPolicy.GroupAssignments = new List<ConditionalAccessPolicyGroupAssignment>();
            // User and group assignment handling matches the update path: Azure users and groups
            // that are not found are skipped, local users are parsed as integer ids, and org
            // mismatches throw.
            if (!request.AllUsers)
            {
                var identitySourceById = new Dictionary<int, IdentitySource>();
                foreach (var userAssignment in request.UserAssignments!)
                {
                    if (!identitySourceById.TryGetValue(userAssignment.IdentitySourceId, out var identitySource))
                    {
                        identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(userAssignment.IdentitySourceId);
                    }

                    if (identitySource is AzureAdIdentitySource azureAdIdentitySource)
                    {
                        var azureUser = await _azureADService.GetUserFromAzureByIdV2(azureAdIdentitySource, userAssignment.Identifier);
                        if (azureUser == null)
                        {
                            continue; // Skip if user not found in Azure AD
                        }
                        if (azureUser.OrgId != request.OrgId)
                        {
                            throw new AuthorizationException("You are not authorized to assign a policy to one or more selected Users");
                        }
                        conditionalAccessPolicy.UserAssignments.Add(new ConditionalAccessPolicyUserAssignment
                        {
                            Exclude = userAssignment.Exclude,
                            Identifier = userAssignment.Identifier,
                            IdentitySourceId = userAssignment.IdentitySourceId
                        });
                    }
                    else if (identitySource is LocalIdentitySource)
                    {
                        // A missing local user gives a null OrgId here too, so it is rejected as
                        // unauthorised rather than reported as not found.
                        if ((await _asyncUserRepository.GetByIdAsync(int.Parse(userAssignment.Identifier)))?.OrgId != request.OrgId)
                        {
                            throw new AuthorizationException("You are not authorized to assign a policy to one or more selected Users");
                        }
                        conditionalAccessPolicy.UserAssignments.Add(new ConditionalAccessPolicyUserAssignment
                        {
                            Exclude = userAssignment.Exclude,
                            Identifier = userAssignment.Identifier,
                            IdentitySourceId = userAssignment.IdentitySourceId
                        });
                    }
                    else
                    {
                        throw new NotImplementedException();
                    }
                }

                foreach (var groupAssignment in request.GroupAssignments!)
                {
                    if (!identitySourceById.TryGetValue(groupAssignment.IdentitySourceId, out var identitySource))
                    {
                        identitySource = await _asyncIdentitySourceRepository.GetByIdAsync(groupAssignment.IdentitySourceId);
                    }

                    if (identitySource is AzureAdIdentitySource azureAdIdentitySource)
                    {
                        // Only Azure AD groups can be assigned. Lookups returning null are dropped
                        // without affecting the rest of the request.
                        var azureGroup = await _azureADService.GetGroup(azureAdIdentitySource, groupAssignment.Identifier);
                        if (azureGroup != null)
                        {
                            if (azureGroup.OrgId != request.OrgId)
                            {
                                throw new AuthorizationException("You are not authorized to assign a policy to one or more selected Groups");
                            }

                            conditionalAccessPolicy.GroupAssignments.Add(new ConditionalAccessPolicyGroupAssignment
                            {
                                Exclude = groupAssignment.Exclude,
                                Identifier = groupAssignment.Identifier,
                                IdentitySourceId = groupAssignment.IdentitySourceId
                            });
                        }
                    }
                    else
                    {
                        throw new NotImplementedException();
                    }
                }
            }

            // Adds the policy only after every check has passed, so a failed request creates
            // nothing.
            await _asyncConditionalAccessPolicyRepository.AddAsync(conditionalAccessPolicy);
        }
    }
}
