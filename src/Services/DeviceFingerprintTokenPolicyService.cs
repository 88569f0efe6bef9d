/*
 * Creates and updates device fingerprint token policies through one repository, rejecting a second
 * policy for the same organisation and identity source, where a null identity source is reported
 * as all identity sources. Create checks permission against the organisation before reading
 * anything, then rejects a duplicate and adds the new entity. Update loads the policy first
 * because its permission check needs the stored entity. It then copies the request's settings onto
 * it, re-checks uniqueness only when the identity source changes, and saves.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Specifications;

namespace ApplicationCore.Services
{
    public class DeviceFingerprintTokenPolicyService : IDeviceFingerprintTokenPolicyService
    {
        /// <summary>
        /// Only dependency; every read and write in this class goes through this repository.
        /// </summary>
        readonly IAsyncRepository<DeviceFingerprintTokenPolicy> _asyncDeviceFingerprintTokenPolicyRepository;

        public DeviceFingerprintTokenPolicyService(
            IAsyncRepository<DeviceFingerprintTokenPolicy> asyncDeviceFingerprintTokenPolicyRepository)
        {
            _asyncDeviceFingerprintTokenPolicyRepository = asyncDeviceFingerprintTokenPolicyRepository;
        }

        public async Task CreateDeviceFingerprintTokenPolicy(DeviceFingerprintTokenPolicyCreateRequest request)
        {
            // Check if current user has the required permission to perform this task
            if (!PermissionsHelper.CanUserCreateTopLevelResourceOrInstallLicense(
                request.PermissionsClaimValue, request.OrgId, "POL"))
            {
                throw new AuthorizationException("You are not authorized to create policies");
            }

            // Passes the request's IdentitySourceId unchanged, including null, which the messages
            // below treat as all identity sources.
            var existingPolicy = await _asyncDeviceFingerprintTokenPolicyRepository.FirstOrDefaultAsync(
                new DeviceFingerprintTokenPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(
                    orgId: request.OrgId, identitySourceId: request.IdentitySourceId));

            if (existingPolicy != null)
            {
                // The null-forgiving operator assumes the query filled the IdentitySource
                // navigation whenever the id is set; the name is used only in the error text.
                string identitySourceText = existingPolicy.IdentitySourceId == null
                    ? "all identity sources"
                    : existingPolicy.IdentitySource!.IdentitySourceName;
                // A duplicate surfaces as ArgumentException, a different type from the
                // AuthorizationException thrown for a permission failure.
                throw new ArgumentException(
                    $"A policy, {existingPolicy.Name}, with the identity source set to {identitySourceText} already exists");
            }

            // The constructor takes org, name, description, status and PinRequired;
            // ActivationRequired, SelfRegistrationAllowed and IdentitySourceId are set in the
            // initializer afterwards.
            await _asyncDeviceFingerprintTokenPolicyRepository.AddAsync(
                new DeviceFingerprintTokenPolicy(
                    orgId: request.OrgId, name: request.Name, description: request.Description,
                    status: request.PolicyStatus, pinRequired: request.PinRequired)
                {
                    ActivationRequired = request.ActivationRequired,
                    SelfRegistrationAllowed = request.SelfRegistrationAllowed,
                    IdentitySourceId = request.IdentitySourceId
                });
        }

        public async Task UpdateDeviceFingerprintTokenPolicy(DeviceFingerprintTokenPolicyUpdateRequest request)
        {
            // The policy is loaded before the permission check because CanUserOperateResource is
            // given the stored entity rather than ids from the request.
            var policy = await _asyncDeviceFingerprintTokenPolicyRepository.GetByIdAsync(request.PolicyId);

            if(policy == null)
            {
                throw new ArgumentException("Policy not found");
            }


            // Check if current user has the required permission to perform this task
            if (!await PermissionsHelper.CanUserOperateResource(
                request.PermissionsClaimValue, policy, "UP"))
            {
                throw new AuthorizationException("You are not authorized to update this policy");
            }          

            // Settings are copied onto the loaded entity in memory, and UpdateAsync at the end is
            // the only save, so a duplicate found below exits before it is reached.
            policy.Name = request.Name;
            policy.Description = request.Description;
            policy.Status = request.PolicyStatus;
            policy.ActivationRequired = request.ActivationRequired;
            policy.SelfRegistrationAllowed = request.SelfRegistrationAllowed;
            policy.PinRequired = request.PinRequired;

            // The uniqueness lookup runs only when the identity source changes, including a change
            // to or from null, and it is scoped by the stored OrgId rather than anything in the
            // request.
            if (policy.IdentitySourceId != request.IdentitySourceId)
            {
                // If the identity source changes, check if the new identitysource is already in use
                var existingPolicy = await _asyncDeviceFingerprintTokenPolicyRepository.FirstOrDefaultAsync(
                    new DeviceFingerprintTokenPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(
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
                // Assigned only after the lookup finds no policy already holding the new source.
                policy.IdentitySourceId = request.IdentitySourceId;
            }
            await _asyncDeviceFingerprintTokenPolicyRepository.UpdateAsync(policy);
        }
    }
}
