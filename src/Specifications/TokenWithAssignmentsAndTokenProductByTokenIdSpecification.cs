/*
 * Loads one token by id together with its assignments and token product. An unknown id yields no
 * match.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class TokenWithAssignmentsAndTokenProductByTokenIdSpecification : Specification<Token>
    {
        public TokenWithAssignmentsAndTokenProductByTokenIdSpecification(int tokenId)
        {
            Query.Include(x => x.TokenAssignments)
                 .Include(x => x.TokenProduct)
                 .Where(x => x.TokenId == tokenId);
        }
    }
}
