/*
 * Selects every token assignment under one identity source id, with no user, token or product
 * filter and no navigation loaded.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class TokenAssignmentByIdentitySourceIdSpecification : Specification<TokenAssignment>
{
    public TokenAssignmentByIdentitySourceIdSpecification(int identitySourceId)
    {
        Query.Where(x => x.IdentitySourceId == identitySourceId);
    }
}
