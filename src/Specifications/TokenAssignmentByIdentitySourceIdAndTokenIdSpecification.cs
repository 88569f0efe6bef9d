/*
 * Matches token assignments that pair one identity source id with one token id. Neither the token
 * nor any other related entity is loaded.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class TokenAssignmentByIdentitySourceIdAndTokenIdSpecification : Specification<TokenAssignment>
{
    public TokenAssignmentByIdentitySourceIdAndTokenIdSpecification(int identitySourceId, int tokenId)
    {
        Query.Where(x => x.IdentitySourceId == identitySourceId && x.TokenId == tokenId);
    }
}
