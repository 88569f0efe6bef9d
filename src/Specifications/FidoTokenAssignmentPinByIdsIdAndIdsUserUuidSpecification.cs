/*
 * Lists the PINs that belong to one user of one identity source, and loads each PIN's token
 * assignment as well.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class FidoTokenAssignmentPinByIdsIdAndIdsUserUuidSpecification : Specification<FidoTokenAssignmentPin>
{
    public FidoTokenAssignmentPinByIdsIdAndIdsUserUuidSpecification(int identitySourceId, string identitySourceUserUuid)
    {
        // Unlike the variant that also takes an external token id, this matches every token of the
        // user.
        Query.Where(i => i.TokenAssignment.IdentitySourceId == identitySourceId && i.TokenAssignment.IdentitySourceUserUuid == identitySourceUserUuid);
        Query.Include(x => x.TokenAssignment);
    }
}
