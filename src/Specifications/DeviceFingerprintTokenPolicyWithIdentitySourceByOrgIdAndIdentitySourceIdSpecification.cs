/*
 * Selects an org's device fingerprint policies for one identity source and loads that source.
 */
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class DeviceFingerprintTokenPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification : Specification<DeviceFingerprintTokenPolicy>
{
    public DeviceFingerprintTokenPolicyWithIdentitySourceByOrgIdAndIdentitySourceIdSpecification(int orgId, int? identitySourceId)
    {
        // With a null identitySourceId, the nullable comparison matches only policies that have no
        // identity source.
        _ = Query.Where(i => i.OrgId == orgId && i.IdentitySourceId == identitySourceId);
        // Separate calls on Query add to the same specification.
        _ = Query.Include(x => x.IdentitySource);
    }
}
