/*
 * Selects an org's token stores marked as default. How many match depends on the stored data.
 */
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

internal class DefaultTokenStoreByOrgIdSpecification : Specification<TokenStore>
{
    public DefaultTokenStoreByOrgIdSpecification(int orgId)
    {
        _ = Query.Where(i => i.OrgId == orgId && i.DefaultStore==true);
    }
}
