/*
 * Selects the user with the given UserId, loading its Tokens and, through ThenInclude, each
 * token's TokenProduct.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications;

public class UserWithTokensIncludingProductSpecification : Specification<User>
{
    public UserWithTokensIncludingProductSpecification(int userId)
    {
        Query
            .Where(x => x.UserId == userId)
            .Include(x => x.Tokens)
            .ThenInclude(x => x.TokenProduct);
    }
}
