/*
 * Matches token assignments by token id, identity source id and exact user uuid. The constructor
 * takes tokenId first, unlike sibling specifications that start with identitySourceId.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class TokenAssignmentByIdentitySourceIdAndUserUuidAndTokenIdSpecification : Specification<TokenAssignment>
{
    public TokenAssignmentByIdentitySourceIdAndUserUuidAndTokenIdSpecification(int tokenId, int identitySourceId, string userUuid)
    {
        Query.Where(x => x.TokenId == tokenId && x.IdentitySourceId == identitySourceId  && x.IdentitySourceUserUuid == userUuid);
    }
}
