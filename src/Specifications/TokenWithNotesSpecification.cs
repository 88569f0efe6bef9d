/*
 * Loads one token by id together with its notes. Placing the Include after Where does not change
 * the result.
 */
using Ardalis.Specification;
using ApplicationCore.Entities;

namespace ApplicationCore.Specifications
{
    public class TokenWithNotesSpecification : Specification<Token>
    {
        public TokenWithNotesSpecification(int tokenId)
        {
            Query.Where(x => x.TokenId == tokenId)
                 .Include(x=>x.Notes);
        }
    }
}
