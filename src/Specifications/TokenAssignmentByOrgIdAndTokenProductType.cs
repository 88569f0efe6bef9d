/*
 * Selects token assignments by organization id rather than by identity source, filtered to one
 * TokenProductType, so it covers one product's assignments across the whole organization.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class TokenAssignmentByOrgIdAndTokenProductType : Specification<TokenAssignment>
{
    public TokenAssignmentByOrgIdAndTokenProductType(int orgId, TokenProductType tokenProductType)
    {
        Query.Where(x => x.OrgId == orgId &&
                         x.TokenProductType == tokenProductType);
    }
}
