/*
 * Returns a page of token profiles for one organisation, eager-loading each profile's token
 * product and identity source so both are available without further queries.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class TokenProfileFilterPaginatedSpecification : Specification<TokenProfile>
    {
        public TokenProfileFilterPaginatedSpecification(int skip, int take, int orgId)
        {
            Query.Where(i => i.OrgId == orgId)
                 .Include(x => x.TokenProduct)
                 .Include(x => x.IdentitySource)
                 .Skip(skip).Take(take);
        }
    }
}
