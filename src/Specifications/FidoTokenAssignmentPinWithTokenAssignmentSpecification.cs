/*
 * Loads the PINs for one token assignment id together with that assignment; the filter uses the
 * foreign key column, not the navigation.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class FidoTokenAssignmentPinWithTokenAssignmentSpecification : Specification<FidoTokenAssignmentPin>
{
    public FidoTokenAssignmentPinWithTokenAssignmentSpecification(int tokenAssignmentId)
    {
        Query.Where(i => i.TokenAssignmentId == tokenAssignmentId);
        Query.Include(x => x.TokenAssignment);
    }
}
