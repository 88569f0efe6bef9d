/*
 * Uses the same three-key match with Token loaded, but not its TokenProduct. Include is declared
 * before Where here; the builder records both, so this order does not change which rows match.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class TokenAssignmentByIdentitySourceIdAndUserUuidAndExternalTokenIdWithTokenSpecification : Specification<TokenAssignment>
{
    public TokenAssignmentByIdentitySourceIdAndUserUuidAndExternalTokenIdWithTokenSpecification(int identitySourceId, string userUuid, string externalTokenId)
    {
        Query.Include(x=>x.Token)
            .Where(x => x.IdentitySourceId == identitySourceId &&
                         x.IdentitySourceUserUuid == userUuid &&
                         x.ExternalTokenId == externalTokenId);
    }
}
