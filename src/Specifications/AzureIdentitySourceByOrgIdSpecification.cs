/*
 * Selects every Azure AD identity source whose OrgId equals the given organisation id, with no
 * other condition.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class AzureIdentitySourceByOrgIdSpecification : Specification<AzureAdIdentitySource>
    {
        public AzureIdentitySourceByOrgIdSpecification(int orgId)
        {
            Query.Where(i => i.OrgId == orgId);
        }
    }
}
