/*
 * Uses the same three-key match as the plain external-token lookup, but eager-loads Token and,
 * through ThenInclude, that token's TokenProduct. ThenInclude walks from the preceding Include(x
 * => x.Token); without that Include, TokenProduct would stay unloaded.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class TokenAssignmentByIdentitySourceIdAndUserUuidAndExternalTokenIdWithTokenAndTokenProductSpecification : Specification<TokenAssignment>
{
    public TokenAssignmentByIdentitySourceIdAndUserUuidAndExternalTokenIdWithTokenAndTokenProductSpecification(int identitySourceId, string userUuid, string externalTokenId)
    {
        Query.Where(x => x.IdentitySourceId == identitySourceId &&
                         x.IdentitySourceUserUuid == userUuid &&
                         x.ExternalTokenId == externalTokenId)
                        .Include(x => x.Token)
                        .ThenInclude(x=>x.TokenProduct);
    }
}
