/*
 * Holds two identity-source-and-user lookups for token assignments. The first lower-cases both
 * uuids for a case-insensitive match and loads nothing; the second compares uuids exactly and
 * loads Token.
 */
using ApplicationCore.Entities;
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class TokenAssignmentByIdentitySourceIdAndUserUuidSpecification : Specification<TokenAssignment>
{
    public TokenAssignmentByIdentitySourceIdAndUserUuidSpecification(int identitySourceId, string userUuid)
    {
        Query.Where(x => x.IdentitySourceId == identitySourceId &&
                         x.IdentitySourceUserUuid.ToLower() == userUuid.ToLower());
    }
}

/// <summary>
/// Because the uuid test is exact here, a uuid that matches in the lower-cased lookup above can
/// find nothing in this one if its casing differs.
/// </summary>
public class TokenAssignmentByIdentitySourceIdAndUserUuidWithTokenSpecification : Specification<TokenAssignment>
{
    public TokenAssignmentByIdentitySourceIdAndUserUuidWithTokenSpecification(int identitySourceId, string userUuid)
    {
        Query.Where(x => x.IdentitySourceId == identitySourceId && x.IdentitySourceUserUuid == userUuid).Include(x=>x.Token);
    }
}
