/*
 * Finds Azure AD identity sources by tenant id in any organisation, comparing in lowercase, and
 * loads each source's UserSubscription with it.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications
{
    public class AzureIdentitySourceWithUserSubscriptionByTenantIdSpecification : Specification<AzureAdIdentitySource>
    {
        public AzureIdentitySourceWithUserSubscriptionByTenantIdSpecification(string tenantId)
        {
            Query.Where(i => i.TenantId.ToLower() == tenantId.ToLower());

            Query.Include(x => x.UserSubscription);
        }
    }
}
