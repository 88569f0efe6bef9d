/*
 * Finds Azure AD identity sources by tenant id across all organisations, comparing both sides in
 * lowercase so case is ignored.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class AzureIdentitySourceByTenantIdSpecification: Specification<AzureAdIdentitySource>
    {
        public AzureIdentitySourceByTenantIdSpecification(string tenantId)
        {
            Query.Where(i => i.TenantId.ToLower() == tenantId.ToLower());
        }
    }
}
