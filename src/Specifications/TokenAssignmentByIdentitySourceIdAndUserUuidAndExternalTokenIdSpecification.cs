/*
 * Finds token assignments that match the identity source id, the user uuid and the external token
 * id all at once. The uuid uses plain equality, unlike the lower-cased comparison in the
 * product-type lookup.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class TokenAssignmentByIdentitySourceIdAndUserUuidAndExternalTokenIdSpecification : Specification<TokenAssignment>
{
    public TokenAssignmentByIdentitySourceIdAndUserUuidAndExternalTokenIdSpecification(int identitySourceId, string userUuid, string externalTokenId)
    {
        Query.Where(x => x.IdentitySourceId == identitySourceId &&
                         x.IdentitySourceUserUuid == userUuid &&
                         x.ExternalTokenId == externalTokenId);
    }
}
