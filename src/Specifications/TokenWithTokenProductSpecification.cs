/*
 * Selects the token with the given TokenId and loads its TokenProduct navigation in the same
 * query.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class TokenWithTokenProductSpecification : Specification<Token>
{
    public TokenWithTokenProductSpecification(int tokenId)
    {
        Query
            .Where(x => x.TokenId == tokenId)
            .Include(x => x.TokenProduct);
    }
}
