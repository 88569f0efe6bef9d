/*
 * Returns a page of an organisation's token stores. Ordering by TokenStoreId before Skip gives
 * successive pages a fixed sequence.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class TokenStoreFilterPaginatedSpecification : Specification<TokenStore>
    {
        public TokenStoreFilterPaginatedSpecification(int skip, int take, int orgId)
        {
            Query.Where(i => i.OrgId == orgId)
                 .OrderBy(i => i.TokenStoreId)
                 .Skip(skip)
                 .Take(take);
        }
    }
}
