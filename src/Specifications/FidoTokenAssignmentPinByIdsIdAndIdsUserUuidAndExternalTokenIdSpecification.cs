/*
 * Matches PINs whose token assignment has the given identity source id, identity source user uuid
 * and external token id; all three must match.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class FidoTokenAssignmentPinByIdsIdAndIdsUserUuidAndExternalTokenIdSpecification : Specification<FidoTokenAssignmentPin>
{
    public FidoTokenAssignmentPinByIdsIdAndIdsUserUuidAndExternalTokenIdSpecification(int identitySourceId, string identitySourceUserUuid, string externalTokenId)
    {
        // TokenAssignment is only used to filter here; this specification does not include it, so
        // it is not loaded by this query.
        Query.Where(i => i.TokenAssignment.IdentitySourceId == identitySourceId && i.TokenAssignment.IdentitySourceUserUuid == identitySourceUserUuid && i.TokenAssignment.ExternalTokenId == externalTokenId);
    }
}
