/*
 * Selects all device fingerprint token policies belonging to one org, without loading related
 * entities.
 */
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class DeviceFingerprintTokenPolicyByOrgIdSpecification : Specification<DeviceFingerprintTokenPolicy>
{
    public DeviceFingerprintTokenPolicyByOrgIdSpecification(int orgId)
    {
        _ = Query.Where(x => x.OrgId == orgId);
    }
}
