/*
 * Selects token assignments under one identity source for one TokenProductType. It compares the
 * product type stored on the assignment itself and does not go through a related token.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class TokenAssignmentByIdentitySourceIdAndTokenProductType : Specification<TokenAssignment>
{
    public TokenAssignmentByIdentitySourceIdAndTokenProductType(int identitySourceId, TokenProductType tokenProductType)
    {
        Query.Where(x => x.IdentitySourceId == identitySourceId &&
                         x.TokenProductType == tokenProductType);
    }
}
