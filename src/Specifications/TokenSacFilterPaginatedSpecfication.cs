/*
 * Returns a page of an organisation's tokens, filtered by an optional partial serial number, with
 * product and store loaded. Unlike the token filter, no list of store ids limits the search.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications
{
    public class TokenSacFilterPaginatedSpecfication : Specification<Token>
    {
        public TokenSacFilterPaginatedSpecfication(int skip, int take, int orgId, string serialNumber)
        {
            Query.Where(x => x.TokenStore.OrgId == orgId && (string.IsNullOrWhiteSpace(serialNumber) || x.SerialNumber.Contains(serialNumber)))
                 .Include(x => x.TokenProduct)
                 .Include(x => x.TokenStore)
                 .Skip(skip).Take(take);
        }
    }
}
