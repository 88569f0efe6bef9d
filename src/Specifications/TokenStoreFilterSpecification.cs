/*
 * Selects all token stores of one organisation, unpaged and without related data.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class TokenStoreFilterSpecification : Specification<TokenStore>
    {
        public TokenStoreFilterSpecification(int orgId)
        {
            Query.Where(i => i.OrgId == orgId);
        }
    }
}
