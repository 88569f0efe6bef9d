/*
 * Finds an organisation's Azure AD identity sources whose TenantId matches the given tenant id,
 * lowercasing both sides so case is ignored.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Specifications
{
    public class AzureIdentitySourceByOrgIdAndTenantIdSpecification : Specification<AzureAdIdentitySource>
    {
        public AzureIdentitySourceByOrgIdAndTenantIdSpecification(int orgId, string tenantId)
        {
            Query.Where(i => i.OrgId == orgId && i.TenantId.ToLower() == tenantId.ToLower());
        }
    }
}
