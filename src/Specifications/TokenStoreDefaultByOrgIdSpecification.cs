/*
 * Selects the token stores of one organisation that are flagged as default. Nothing here limits
 * the result to a single store.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class TokenStoreDefaultByOrgIdSpecification : Specification<TokenStore>
    {
        public TokenStoreDefaultByOrgIdSpecification(int orgId)
        {
            Query.Where(i => i.OrgId == orgId && i.DefaultStore);
        }
    }
}
