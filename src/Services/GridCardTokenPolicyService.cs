/*
 * Creates and updates grid card token policies with a permission check, a rule against two
 * policies sharing an organisation and identity source, and a minimum of 2 for both challenge and
 * passcode lengths. Create checks permission, then uniqueness, then the two lengths, and adds the
 * entity only if all pass. Update loads the policy, checks permission on it and validates the
 * lengths before touching any field. It then copies the settings, re-checks uniqueness only if the
 * identity source changes, and saves.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Specifications;

namespace ApplicationCore.Services
{
    public class GridCardTokenPolicyService: IGridCardTokenPolicyService
    {
        readonly IAsyncRepository<GridCardTokenPolicy> _asyncGridCardTokenPolicyRepository;

        public GridCardTokenPolicyService(
            IAsyncRepository<GridCardTokenPolicy> asyncGridCardTokenPolicyRepository)
        {
            _asyncGridCardTokenPolicyRepository = asyncGridCardTokenPolicyRepository;
        }

        public async Task CreateGridCardTokenPolicy(GridCardTokenPolicyCreateRequest request)
        {
            // Check if current user has the required permission to perform this task
            if (!PermissionsHelper.CanUserCreateTopLevelResourceOrInstallLicense(
                request.PermissionsClaimValue, request.OrgId, "POL"))
            {
                throw new AuthorizationException("You are not authorized to create policies");
            }

            // On create the duplicate lookup runs before the length checks, so a request that is
            // both a duplicate and too short reports the duplicate.
            var existingPolicy = await _asyncGridCardTokenPolicyRepository.FirstOrDefaultAsync(
            new GridCardTokenPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(
                orgId: request.OrgId, identitySourceId: request.IdentitySourceId));

            if (existingPolicy != null)
            {
                // A null IdentitySourceId on the match is shown as all identity sources; otherwise
                // the name comes from the IdentitySource navigation, which the null-forgiving
                // operator assumes was loaded.
                string identitySourceText = existingPolicy.IdentitySourceId == null
                    ? "all identity sources"
                    : existingPolicy.IdentitySource!.IdentitySourceName;
                throw new ArgumentException(
                    $"A policy, {existingPolicy.Name}, with the identity source set to {identitySourceText} already exists");
            }

            // Values of 1, 0 and below are rejected; 2 is the smallest accepted challenge length.
            if (request.ChallengeLength < 2)
            {
                throw new ArgumentException("The challenge length must be set to a number equal to or greater then 2");

            }

            // Same lower bound, checked after the challenge length, so with both at 1 only the
            // challenge error is raised.
            if (request.PasscodeLength < 2)
            {
                throw new ArgumentException("The passcode length must be set to a number equal to or greater then 2");
            }

            // Status, here passed as policyStatus, and PinRequired go through the constructor;
            // IdentitySourceId and the length and wrapping settings are set in the initializer.
            await _asyncGridCardTokenPolicyRepository.AddAsync(
                new GridCardTokenPolicy(
                    orgId: request.OrgId, name: request.Name, description: request.Description,
                    policyStatus: request.PolicyStatus, pinRequired: request.PinRequired)
                {
                    IdentitySourceId = request.IdentitySourceId,
                    ChallengeLength = request.ChallengeLength,
                    AllowNavigationWrapping = request.AllowNavigationWrapping,
                    PasscodeLength = request.PasscodeLength
                });
        }

        public async Task UpdateGridCardTokenPolicy(GridCardTokenPolicyUpdateRequest request)
        {
            // Loaded first because the permission check needs the stored policy, not just its id.
            var policy = await _asyncGridCardTokenPolicyRepository.GetByIdAsync(request.PolicyId);

            if (policy == null)
            {
                throw new ArgumentException("Policy not found");
            }


            // Check if current user has the required permission to perform this task
            if (!await PermissionsHelper.CanUserOperateResource(
                request.PermissionsClaimValue, policy, "UP"))
            {
                throw new AuthorizationException("You are not authorized to update this policy");
            }

            // Validated before any field is assigned, so a rejected length leaves the loaded
            // policy's fields as they were read.
            if (request.ChallengeLength < 2)
            {
                throw new ArgumentException("The challenge length must be set to a number equal to or greater then 2");

            }

            if (request.PasscodeLength < 2)
            {
                throw new ArgumentException("The passcode length must be set to a number equal to or greater then 2");
            }


            policy.Name = request.Name;
            policy.Description = request.Description;
            policy.Status = request.PolicyStatus;
            policy.PinRequired = request.PinRequired;
            policy.ChallengeLength = request.ChallengeLength;
            policy.PasscodeLength = request.PasscodeLength;
            policy.AllowNavigationWrapping = request.AllowNavigationWrapping;

            // Lookup is skipped when the source is unchanged; a move to or from null counts as a
            // change, and the stored OrgId scopes the search.
            if (policy.IdentitySourceId != request.IdentitySourceId)
            {
                // If the identity source changes, check if the new identitysource is already in use
                var existingPolicy = await _asyncGridCardTokenPolicyRepository.FirstOrDefaultAsync(
                new GridCardTokenPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(
                    orgId: policy.OrgId, identitySourceId: request.IdentitySourceId));
                if (existingPolicy is not null)
                {
                    var newIdentitySourceId = existingPolicy.IdentitySourceId;
                    string identitySourceText = newIdentitySourceId == null
                        ? "all identity sources"
                        : existingPolicy.IdentitySource!.IdentitySourceName;
                    throw new ArgumentException(
                        $"A policy, {existingPolicy.Name}, with the identity source set to {identitySourceText} already exists");
                }
                // Reached only when no policy in the organisation already holds the new source.
                policy.IdentitySourceId = request.IdentitySourceId;
            }
            // Only write in the update path; every exception above returns before it.
            await _asyncGridCardTokenPolicyRepository.UpdateAsync(policy);
        }
    }
}
