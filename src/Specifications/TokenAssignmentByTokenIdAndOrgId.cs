/*
 * Matches token assignments for one token id within one organization id. Both must match, and
 * nothing is eager-loaded.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class TokenAssignmentByTokenIdAndOrgId : Specification<TokenAssignment>
{
    public TokenAssignmentByTokenIdAndOrgId(int tokenId, int orgId)
    {
        Query.Where(x => x.TokenId == tokenId && x.OrgId == orgId);
    }
}
