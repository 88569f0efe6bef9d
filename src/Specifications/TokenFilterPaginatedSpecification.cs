/*
 * Builds paged queries for an organisation's tokens, limited to a caller-supplied set of token
 * stores and optionally to a partial serial number match. The two constructors differ only in an
 * extra product-type filter and in also loading the token condition. Both eager-load the product,
 * users and identity users, so callers can show assignments without further queries.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications
{
    public class TokenFilterPaginatedSpecification : Specification<Token>
    {
        public TokenFilterPaginatedSpecification(int skip, int take, int orgId, string serialNumber, List<int> tokenStoreIds)
        {
            // An empty tokenStoreIds list makes Any false for every row, so nothing is returned. A
            // null, empty or whitespace serialNumber turns the serial filter off, while "AB"
            // matches "XAB12". Skip and Take apply after filtering, so skip 20, take 10 gives at
            // most ten matches after the first twenty.
            Query.Where(x => x.TokenStore.OrgId == orgId && tokenStoreIds.Any(tsids => tsids == x.TokenStoreId) && (string.IsNullOrWhiteSpace(serialNumber) || x.SerialNumber.Contains(serialNumber)))
                 .Include(x => x.TokenProduct)
                 .Include(x => x.Users)
                 .Include(x => x.UserIdentities).ThenInclude(y => y.User)
                 .Skip(skip).Take(take);
        }


        public TokenFilterPaginatedSpecification(int skip, int take, int orgId, Enums.TokenProductType tokenProductType, string serialNumber, List<int> tokenStoreIds)
        {
            // Same rules as above, plus an exact product-type match on the related product.
            // TokenCondition is also included.
            Query.Where(x => x.TokenStore.OrgId == orgId && x.TokenProduct.TokenProductType == tokenProductType && tokenStoreIds.Any(tsids => tsids == x.TokenStoreId) && (string.IsNullOrWhiteSpace(serialNumber) || x.SerialNumber.Contains(serialNumber)))
                 .Include(x => x.TokenProduct)
                 .Include(x => x.Users)
                 .Include(x => x.UserIdentities).ThenInclude(y => y.User)
                 .Include(x => x.TokenCondition)
                 .Skip(skip).Take(take);
        }
    }
}
