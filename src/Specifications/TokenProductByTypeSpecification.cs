/*
 * Selects every token product whose type equals the given enum value, with no organisation or
 * paging filter.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;
using ApplicationCore.Enums;

namespace ApplicationCore.Specifications
{
    public class TokenProductByTypeSpecification : Specification<TokenProduct>
    {
        public TokenProductByTypeSpecification(TokenProductType tokenProductType)
        {
            Query.Where(x => x.TokenProductType == tokenProductType);
        }
    }
}
