/*
 * Selects an organisation's licenses of one LicenseType; both conditions must hold, so another
 * organisation's license of the same type is excluded.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Specifications;
public class LicenseByOrgIdAndTypeSpecification : Specification<License>
{
    public LicenseByOrgIdAndTypeSpecification(int orgId, LicenseType licenseType)
    {
        Query
            .Where(x => x.OrgId == orgId && x.LicenseType == licenseType);
    }
}
