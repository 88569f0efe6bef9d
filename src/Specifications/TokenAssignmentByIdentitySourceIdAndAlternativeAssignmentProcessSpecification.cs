/*
 * Selects token assignments for one identity source whose AlternativeAssignmentProcess flag equals
 * the given bool exactly. Both conditions must hold, so the same identity source gives different
 * sets for true and for false.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class TokenAssignmentByIdentitySourceIdAndAlternativeAssignmentProcessSpecification : Specification<TokenAssignment>
{
    public TokenAssignmentByIdentitySourceIdAndAlternativeAssignmentProcessSpecification(int identitySourceId, bool alternativeAssignmentProcess)
    {
        Query
            .Where(x => x.IdentitySourceId == identitySourceId &&
                        x.AlternativeAssignmentProcess == alternativeAssignmentProcess);
    }
}
