/*
 * Finds an identity source's token assignments for one user and one product type.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class TokenAssignmentByIdentitySourceIdAndUserUuidAndProductTypeSpecification : Specification<TokenAssignment>
{
    public TokenAssignmentByIdentitySourceIdAndUserUuidAndProductTypeSpecification(int identitySourceId, string userUuid, TokenProductType tokenProductType)
    {
        // Both uuids are lower-cased before comparing, so a stored uuid "AB12" matches the input
        // "ab12"; the other two conditions are compared exactly.
        Query.Where(x => x.IdentitySourceId == identitySourceId && 
                         x.IdentitySourceUserUuid.ToLower() == userUuid.ToLower() &&
                         x.TokenProductType == tokenProductType);
    }
}
